using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ExcelManualConverter
{
    class Program
    {
        /// <summary>
        /// The position of each switch in this array is its case number in Main's switch, so
        /// reordering entries changes which flag a switch sets.
        /// </summary>
        private static string[] gCommands = { "VERBOSE", "VISIBLE", "GET_PERCENT_DONE", "SEND_START", "HIDE_PROCESS" };
        /// <summary>
        /// Set only after both Excel instances and all workbooks exist, so the exit handler never
        /// releases or closes objects that are still null.
        /// </summary>
        private static bool ExcelDataTypesInitialized = false; 

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Two separate Excel instances are used: Source opens the CSV and Destination builds the
        /// new workbook. Each is quit and released on its own.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application Destination;
        private static Microsoft.Office.Interop.Excel.Application Source;

        private static Microsoft.Office.Interop.Excel._Workbook SourceWorkbook;
        private static Microsoft.Office.Interop.Excel._Worksheet SourceWorksheet;

        private static Microsoft.Office.Interop.Excel._Workbook DestinationWorkbook;
        private static Microsoft.Office.Interop.Excel._Worksheet DestinationSetupWorksheet;
        private static Microsoft.Office.Interop.Excel._Worksheet DestinationWorksheet;

        public static void SetExcelRangeData(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, Microsoft.Office.Interop.Excel.Range NewRange)
        {
            Worksheet.Cells[Row, Column] = NewRange;
        }

        public static Microsoft.Office.Interop.Excel.Range GetExcelRangeData(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column)
        {
            return Worksheet.Cells[Row, Column];
        }

        public static void SetExcelCellFontName(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, string Font)
        {
            Microsoft.Office.Interop.Excel.Range Range = GetExcelRangeData(Worksheet, Row, Column);
            Range.Font.Name = Font;
            SetExcelRangeData(Worksheet, Row, Column, Range);
        }

        public static void MergeRange(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row1, int Column1, int Row2, int Column2)
        {
            // Merge(true) merges each row of the range separately. All ranges here span a single
            // row.
            Worksheet.Range[Worksheet.Cells[Row1, Column1], Worksheet.Cells[Row2, Column2]].Merge(true);
        }

        public static void SetExcelCellFormat(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, string Format)
        {
            // A number format changes only how numeric cells look. Cells stored as text through
            // the apostrophe prefix are unaffected.
            Worksheet.Cells[Row, Column].NumberFormat = Format;
        }

        public static void SetExcelCellJustification(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, Microsoft.Office.Interop.Excel.XlHAlign Alignment)
        {
            Microsoft.Office.Interop.Excel.Range Range = GetExcelRangeData(Worksheet, Row, Column);
            Range.HorizontalAlignment = Alignment;
            SetExcelRangeData(Worksheet, Row, Column, Range);
        }

        public static void SetExcelCellFontSize(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, int Size)
        {
            Microsoft.Office.Interop.Excel.Range Range = GetExcelRangeData(Worksheet, Row, Column);
            Range.Font.Size = Size;
            SetExcelRangeData(Worksheet, Row, Column, Range);
        }

        public static void SetExcelCellFontBold(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, bool FontBold)
        {
            Microsoft.Office.Interop.Excel.Range Range = GetExcelRangeData(Worksheet, Row, Column);
            Range.Font.Bold = FontBold;
            SetExcelRangeData(Worksheet, Row, Column, Range);
        }

        /// <summary>
        /// Value2 = true reads Value2, where dates are serial numbers. Otherwise Value is read.
        /// Returns null for an empty cell.
        /// </summary>
        public static string GetExcelCell(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, bool Value2)
        {
            string RetVal = null;

            if(Value2 == false)
            {
                if (Worksheet.Cells[Row, Column] != null && Worksheet.Cells[Row, Column].Value != null)
                {
                    RetVal = Worksheet.Cells[Row, Column].Value.ToString();
                }
            }
            else
            {
                if (Worksheet.Cells[Row, Column] != null && Worksheet.Cells[Row, Column].Value2 != null)
                {
                    RetVal = Worksheet.Cells[Row, Column].Value2.ToString();
                }
            }

            return RetVal;
        }

        public static void SetExcelCell(Microsoft.Office.Interop.Excel._Worksheet Worksheet, int Row, int Column, string Data)
        {
            // A leading apostrophe in Data makes Excel store the text as typed instead of
            // converting it to a number or date.
            Worksheet.Cells[Row, Column].Value2 = Data;
        }

        /// <summary>
        /// Lays out rows 1 to 6 across eight columns. Labels sit in columns 1-2 and 5-6, values in
        /// 3-4 and 7-8, and row 1 is a centered title merged across all eight.
        /// </summary>
        private static void WriteHeaderInformation(Microsoft.Office.Interop.Excel._Worksheet Worksheet, string HeaderString, string Filename, string DateCreated, string Description, string Filetype, string Location, string Inspector, string CellFormatString)
        {
            SetExcelCell(Worksheet, 1, 1, HeaderString);
            SetExcelCellFontBold(Worksheet, 1, 1, true);
            SetExcelCellJustification(Worksheet, 1, 1, Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter);
            MergeRange(Worksheet, 1, 1, 1, 8);
            
            SetExcelCell(Worksheet, 3, 1, "'The Survey Name:");
            SetExcelCellFontBold(Worksheet, 3, 1, true);
            MergeRange(Worksheet, 3, 1, 3, 2);
            // Drops the last four characters of the file name from the survey, so "LINE12.CSV"
            // becomes "LINE12".
            SetExcelCell(Worksheet, 3, 3, "'" + Filename.Substring(0, Filename.Length - 4));
            SetExcelCellFormat(Worksheet, 3, 3, CellFormatString);
            MergeRange(Worksheet, 3, 3, 3, 4);
            
            SetExcelCell(Worksheet, 3, 5, "'Survey Date:");
            SetExcelCellFontBold(Worksheet, 3, 5, true);
            MergeRange(Worksheet, 3, 5, 3, 6);
            SetExcelCell(Worksheet, 3, 7, "'" + DateCreated);
            SetExcelCellFormat(Worksheet, 3, 7, CellFormatString);
            MergeRange(Worksheet, 3, 7, 3, 8);

            SetExcelCell(Worksheet, 4, 1, "'Survey Description:");
            SetExcelCellFontBold(Worksheet, 4, 1, true);
            MergeRange(Worksheet, 4, 1, 4, 2);
            SetExcelCell(Worksheet, 4, 3, "'" + Description);
            SetExcelCellFormat(Worksheet, 4, 3, CellFormatString);
            MergeRange(Worksheet, 4, 3, 4, 4);

            SetExcelCell(Worksheet, 4, 5, "'Survey Mode:");
            SetExcelCellFontBold(Worksheet, 4, 5, true);
            MergeRange(Worksheet, 4, 5, 4, 6);
            SetExcelCell(Worksheet, 4, 7, "'CTG");
            SetExcelCellFormat(Worksheet, 4, 7, CellFormatString);
            MergeRange(Worksheet, 4, 7, 4, 8);

            SetExcelCell(Worksheet, 5, 1, "'Survey Type:");
            SetExcelCellFontBold(Worksheet, 5, 1, true);
            MergeRange(Worksheet, 5, 1, 5, 2);
            SetExcelCell(Worksheet, 5, 3, "'" + Filetype);
            SetExcelCellFormat(Worksheet, 5, 3, CellFormatString);
            MergeRange(Worksheet, 5, 3, 5, 4);

            SetExcelCell(Worksheet, 5, 5, "'Erase Protection:");
            SetExcelCellFontBold(Worksheet, 5, 5, true);
            MergeRange(Worksheet, 5, 5, 5, 6);
            SetExcelCell(Worksheet, 5, 7, "'False");
            SetExcelCellFormat(Worksheet, 5, 7, CellFormatString);
            MergeRange(Worksheet, 5, 7, 5, 8);

            SetExcelCell(Worksheet, 6, 1, "'Location Note:");
            SetExcelCellFontBold(Worksheet, 6, 1, true);
            MergeRange(Worksheet, 6, 1, 6, 2);

            SetExcelCell(Worksheet, 6, 3, "'" + Location);
            SetExcelCellFormat(Worksheet, 6, 3, CellFormatString);
            MergeRange(Worksheet, 6, 3, 6, 4);

            SetExcelCell(Worksheet, 6, 5, "'Inspector ID:");
            SetExcelCellFontBold(Worksheet, 6, 5, true);
            MergeRange(Worksheet, 6, 5, 6, 6);
            SetExcelCell(Worksheet, 6, 7, "'" + Inspector);
            SetExcelCellFormat(Worksheet, 6, 7, CellFormatString);
            MergeRange(Worksheet, 6, 7, 6, 8);
        }

        /// <summary>
        /// Repeats the teardown used by the early exits. Both the Exited and Disposed events of the
        /// current process are routed here.
        /// </summary>
        private static void CurrentProcess_Exited(object sender, EventArgs e)
        {
            if (ExcelDataTypesInitialized == true)
            { 
                GC.Collect();
                GC.WaitForPendingFinalizers(); 

                Marshal.ReleaseComObject(SourceWorksheet);
                Marshal.ReleaseComObject(DestinationWorksheet);
                Marshal.ReleaseComObject(DestinationSetupWorksheet);

                DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                Marshal.ReleaseComObject(SourceWorkbook);
                Marshal.ReleaseComObject(DestinationWorkbook);

                Source.Quit();
                Destination.Quit();

                Marshal.ReleaseComObject(Source);
                Marshal.ReleaseComObject(Destination);
            }
        }

        static void Main(string[] args)
        {
            int SurveyPoints;
            int MergePadding = 0;
            int RowMergePadding = 0;
            string Value;
            bool Verbose = false;
            bool Visible = false;
            bool Get_Percent_Done = false;
            // SEND_START only causes "Starting conversion" to be printed.
            bool Send_Start = false;

            System.Diagnostics.Process CurrentProcess = System.Diagnostics.Process.GetCurrentProcess();
            CurrentProcess.EnableRaisingEvents = true;
            CurrentProcess.Exited += new EventHandler(CurrentProcess_Exited);
            CurrentProcess.Disposed += new EventHandler(CurrentProcess_Exited);

            if (args.Length == 0)
            {
                Console.Error.WriteLine("No arguments passed!");
                return;
            }
            if (File.Exists(args[0]) == false)
            {
                Console.Error.WriteLine("File " + args[0] + " does not exist!");
                return;
            }
            // The check is case-sensitive, so only an upper-case "CSV" extension is accepted.
            if (args[0].Substring(args[0].Length - 3, 3) != "CSV")
            {
                Console.Error.WriteLine("File extension " + args[0].Substring(args[0].Length - 3, 3) + " not valid!\n\nFile extension must be CSV.\0");
                return;
            }

            string ExcelWorkbookPath = args[0];

            //Map all command arguements to all capitol letters
            for (int j = 0; j < args.Length - 1; j++)
            {
                // The first argument is the file path and keeps its original case. Only the
                // switches are upper-cased, which makes them case-insensitive against gCommands.
                args[j+1] = args[j+1].ToUpper();
            }

            //Look through all arguements for switches
            for (int j = 0; j < args.Length; j++)
            {
                for (int a = 0; a < Program.gCommands.Length; a++)
                {
                    if (String.Compare(args[j], Program.gCommands[a]) == 0)
                    {
                        switch (a)
                        {
                            case 0://VERBOSE
                                Verbose = true;
                                break;
                            case 1://VISIBLE
                                Visible = true;
                                break;
                            case 2://GET_PERCENT_DONE
                                Get_Percent_Done = true;
                                break;
                            case 3://SEND_START
                                Send_Start = true;
                                break;
                            case 4://HIDE_PROCESS
                                // nCmdShow 0 is SW_HIDE, which hides this process's main window.
                                ShowWindow(CurrentProcess.MainWindowHandle, 0);
                                break; 
                            default:
                                break;
                        }
                    }
                }
            }

            //Initial Microsoft Excel objects/try
            try
            {
                Destination = new Microsoft.Office.Interop.Excel.Application();
                Source = new Microsoft.Office.Interop.Excel.Application();
                SourceWorkbook = Source.Workbooks.Open(ExcelWorkbookPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                SourceWorksheet = Source.ActiveSheet;
                DestinationWorkbook = Destination.Workbooks.Add();
                // The default sheet of the new workbook becomes GAGE_SETUP. Worksheets.Add with no
                // position inserts before the active sheet, so ID_LIST becomes the first tab.
                DestinationSetupWorksheet = Destination.ActiveSheet;
                DestinationWorksheet = DestinationWorkbook.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("Workbook failed to create!");
                Source?.Quit();
                Destination?.Quit();
                return;
            }
            ExcelDataTypesInitialized = true;

            //Verify UFH is in file (not strictly necessary)
            if (GetExcelCell(SourceWorksheet, 1, 1, true) != "UFH: 1")
            {
                Console.Error.WriteLine("Invalid UFH!");
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Marshal.ReleaseComObject(SourceWorksheet);
                Marshal.ReleaseComObject(DestinationWorksheet);
                Marshal.ReleaseComObject(DestinationSetupWorksheet);

                DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                Marshal.ReleaseComObject(SourceWorkbook);
                Marshal.ReleaseComObject(DestinationWorkbook);

                Source.Quit();
                Destination.Quit();

                Marshal.ReleaseComObject(Source);
                Marshal.ReleaseComObject(Destination);

                return;
            }

            //Verify this is a manual converter workbook (not strictly necessary)
            string Filetype = GetExcelCell(SourceWorksheet, 3, 2, true);
            if (Filetype != "MANUAL")//if it isn't a manual file
            {
                Console.Error.WriteLine("The " + Filetype + " file type is not supported!");
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Marshal.ReleaseComObject(SourceWorksheet);
                Marshal.ReleaseComObject(DestinationWorksheet);
                Marshal.ReleaseComObject(DestinationSetupWorksheet);

                DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                Marshal.ReleaseComObject(SourceWorkbook);
                Marshal.ReleaseComObject(DestinationWorkbook);

                Source.Quit();
                Destination.Quit();

                Marshal.ReleaseComObject(Source);
                Marshal.ReleaseComObject(Destination);

                return;
            }

            //Verify this is a corrosion gage file (not strictly necessary)
            string Product = GetExcelCell(SourceWorksheet, 1, 2, true);
            if (Product?.ToUpper() != "PRODUCT: 21-006")
            {//if not, inform user file is not supported
                Console.Error.WriteLine("Datalogger file not a corrosion gage file!");
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Marshal.ReleaseComObject(SourceWorksheet);
                Marshal.ReleaseComObject(DestinationWorksheet);
                Marshal.ReleaseComObject(DestinationSetupWorksheet);

                DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                Marshal.ReleaseComObject(SourceWorkbook);
                Marshal.ReleaseComObject(DestinationWorkbook);

                Source.Quit();
                Destination.Quit();

                Marshal.ReleaseComObject(Source);
                Marshal.ReleaseComObject(Destination);

                return;
            }

            //Set the Visibility of Microsoft Excel to the Visible value
            Destination.Visible = Visible;
            
            //Verbose
            if (Send_Start || Verbose)
            {
                Console.WriteLine("Starting conversion");
            }
                        
            //Create worksheets and get info for them
            DestinationWorksheet.Name = "ID_LIST";
            DestinationSetupWorksheet.Name = "GAGE_SETUP";
            if (Int32.TryParse(GetExcelCell(SourceWorksheet, 3, 6, true), out SurveyPoints) == false)
            {
                Console.Error.WriteLine("Invalid number of survey points!");
                CurrentProcess_Exited(CurrentProcess, EventArgs.Empty);
                return;
            }
            string Description = GetExcelCell(SourceWorksheet, 5, 2, true);
            string Location = GetExcelCell(SourceWorksheet, 6, 2, true);
            string Inspector = GetExcelCell(SourceWorksheet, 7, 2, true);
            // Date and time are read with Value rather than Value2, so a date cell comes back as
            // date text instead of a serial number.
            string DateCreated = GetExcelCell(SourceWorksheet, 3, 9, false);
            string Time = GetExcelCell(SourceWorksheet, 3, 10, false);
            string Filename = GetExcelCell(SourceWorksheet, 3, 1, true);
            string SetupsNumString = GetExcelCell(SourceWorksheet, 3, 7, false);

            //Writer header info to sheet
            WriteHeaderInformation(DestinationWorksheet, "Measurements", Filename, DateCreated, Description, Filetype, Location, Inspector, "0.000");

            //Write measurement column headers to Destination worksheet
            for (int A = 0; A < 18; A++)
            {
                // Column headers come from source row 27, and measurements start at source row 28.
                // On the destination they go to row 8, with data from row 9.
                SetExcelCell(DestinationWorksheet, 8, A + 1, GetExcelCell(SourceWorksheet, 27, A + 1, false));
                SetExcelCellFontBold(DestinationWorksheet, 8, A + 1, true);
                SetExcelCellFormat(DestinationWorksheet, 8, A + 1, "0.000");
            }
            
            //Loop through rows
            for (int B = 0; B < SurveyPoints; B++)
            {
                //Reset merge pad
                MergePadding = 0;
                
                //Loop through columns
                for (int C = 0; C < 18; C++)
                {
                    //Get data from read workbook for every column wrtten via CSV
                    Value = GetExcelCell(SourceWorksheet, 28 + B + RowMergePadding, C + 1, false);
                    
                    //if there is data
                    if (Value != null)
                    {
                        //Don't add single quote to column B
                        if (C == 1)
                        {
                            // Column B is written without the leading apostrophe so Excel can
                            // still store it as a number. Every other column is forced to text.
                            SetExcelCell(DestinationWorksheet, 9 + B, C + 1, Value);
                        }
                        else
                        {
                            SetExcelCell(DestinationWorksheet, 9 + B, C + 1, "'" + Value);
                        }
                        
                        //Set cell format to 0.000
                        SetExcelCellFormat(DestinationWorksheet, 9 + B, C + 1, "0.000");
                        
                        //Handle A-Scans and B-Scans
                        if ((C == 11)  && Value == "ON" || (C == 10) && Value == "ON")//need to skip past entire A-Scan or B-Scan
                        {
                            //Look for the end of the A scan/B scan (SETUP # or ID is a the first column of new information)
                            bool EndOf = false;
                            // Scans forward from the current source row, up to 10050 rows, for the
                            // next "ID" or "SETUP #" label in column A, which marks where the scan
                            // block ends. D is how many rows to skip. For example, a record at
                            // source row 30 with the marker at row 46 gives D = 16. The next
                            // record is then read from row 47, so the marker row is skipped as
                            // well, because B also advances by one.
                            for (int D = 0; D < 10050; D++)
                            {
                                //Get data from Source Excel workbooks
                                string SearchString = GetExcelCell(SourceWorksheet, 28 + B + RowMergePadding + D, 1, false);
                                
                                //if a string is in there
                                if (SearchString != null)
                                {
                                    //and it's "SETUP #" or "ID" (signifying the end of this section of data)
                                    if (SearchString == "ID" || SearchString == "SETUP #")
                                    {
                                        // If both the B-scan (column 11) and A-scan (column 12)
                                        // flags are ON, the second search starts from the same row
                                        // and overwrites MergePadding with the same distance.
                                        EndOf = true;//signify we found the end

                                        //Set padding to get past this section of data
                                        MergePadding = D;

                                        //Break out of loop
                                        break;
                                    }
                                }
                            }
                            // When no end marker is found, the program stops without saving
                            // anything.
                            if (EndOf == false)//if we didn't find the end of the A-Scan/B-Scan (next line not labeled SETUP # or ID
                            {
                                //Notify user of failed search
                                if (C == 10)
                                {
                                    Console.Error.WriteLine("End of B-scan not found!");
                                }
                                else
                                {
                                    Console.Error.WriteLine("End of A-scan not found!");
                                }

                                //Exit the program
                                GC.Collect();
                                GC.WaitForPendingFinalizers();

                                Marshal.ReleaseComObject(SourceWorksheet);
                                Marshal.ReleaseComObject(DestinationWorksheet);
                                Marshal.ReleaseComObject(DestinationSetupWorksheet);

                                DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                                SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                                Marshal.ReleaseComObject(SourceWorkbook);
                                Marshal.ReleaseComObject(DestinationWorkbook);

                                Source.Quit();
                                Destination.Quit();

                                Marshal.ReleaseComObject(Source);
                                Marshal.ReleaseComObject(Destination);

                                return;
                            }
                        }
                    }
                }

                //Increase merge pad with added padding of each row fromm A/B-Scan(s)
                RowMergePadding += MergePadding;

                // RowMergePadding holds the total number of scan rows skipped so far. The source
                // row for destination row 9 + B is always 28 + B + RowMergePadding.
                MergePadding = 0;//unnecessary, but we do it just the same

                if (Get_Percent_Done == true || Verbose == true)
                {
                    //Write percent done to standard out string
                    uint percent_done = (uint)((double)B / SurveyPoints * 100);

                    if (Verbose == true)
                    {
                        // Verbose progress lines end with a NUL character, while GET_PERCENT_DONE
                        // alone prints just the number.
                        Console.Out.WriteLine(percent_done + "% Complete\0");
                    }
                    else
                    {
                        Console.Out.WriteLine(percent_done);
                    }
                }
            }

            //Write Setup worksheet information
            WriteHeaderInformation(DestinationSetupWorksheet, "Setup", Filename, DateCreated, Description, Filetype, Location, Inspector, "General");

            //Check for number of setups
            int NumSetups;
            try
            {
                // A blank cell gives null, and int.Parse(null) throws, so a missing count also
                // ends up in this error path.
                NumSetups = int.Parse(SetupsNumString);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("Invalid number of setups!");
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Marshal.ReleaseComObject(SourceWorksheet);
                Marshal.ReleaseComObject(DestinationWorksheet);
                Marshal.ReleaseComObject(DestinationSetupWorksheet);

                DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                Marshal.ReleaseComObject(SourceWorkbook);
                Marshal.ReleaseComObject(DestinationWorkbook);

                Source.Quit();
                Destination.Quit();

                Marshal.ReleaseComObject(Source);
                Marshal.ReleaseComObject(Destination);

                return;
            }

            //if there are setups
            if (NumSetups != 0)
            {
                //Step back from the end of the scan data
                RowMergePadding -= 10;
                //if padding less than one, reset padding to one
                if (RowMergePadding < 1)
                {
                    // Steps back 10 rows so the search below starts before where the setups header
                    // is expected. The clamp keeps the start at or after source row SurveyPoints +
                    // 29. For example, with 50 points and 4 skipped rows, 4 - 10 = -6 becomes 1,
                    // and the search starts at row 79.
                    RowMergePadding = 1;
                }

                //Check and make sure everything is as expected
                string SetupsHeader = GetExcelCell(SourceWorksheet, SurveyPoints + 28 + RowMergePadding, 1, false);
                // Fast path: the header is already at the expected row, so no search is needed.
                if (SetupsHeader != "SETUP #")//if this isn't the corect string
                {
                    bool SetupsFound = false;

                    //Look through the next 1000 lines.
                    for (int Line = 0; Line < 1000; Line++)
                    {
                        // Each pass reads one row further because RowMergePadding is incremented
                        // at the bottom of the loop. When "SETUP #" is found, RowMergePadding
                        // points exactly at that row, which the copy loop below relies on.
                        SetupsHeader = GetExcelCell(SourceWorksheet, SurveyPoints + 28 + RowMergePadding, 1, false);
                        if (SetupsHeader != null)//if not blank
                        {
                            if (SetupsHeader == "SETUP #")
                            {
                                SetupsFound = true;
                                break;
                            }
                        }
                        RowMergePadding++;
                    }

                    if (SetupsFound == false)
                    {
                        Console.Error.WriteLine("Setups section not found!");
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        Marshal.ReleaseComObject(SourceWorksheet);
                        Marshal.ReleaseComObject(DestinationWorksheet);
                        Marshal.ReleaseComObject(DestinationSetupWorksheet);

                        DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                        SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                        Marshal.ReleaseComObject(SourceWorkbook);
                        Marshal.ReleaseComObject(DestinationWorkbook);

                        Source.Quit();
                        Destination.Quit();

                        Marshal.ReleaseComObject(Source);
                        Marshal.ReleaseComObject(Destination);

                        return;
                    }
                }
            }

            //load and write setups
            for (int SetupNumber = 0; SetupNumber < NumSetups + 1; SetupNumber++)
            {
                // Copies NumSetups + 1 rows: the "SETUP #" header row plus one row per setup, 20
                // columns each. Destination rows start at 8, just below the header block.
                for (int I = 0; I < 20; I++)
                {
                    string ExcelCell = GetExcelCell(SourceWorksheet, SurveyPoints + 28 + SetupNumber + RowMergePadding, I + 1, false);
                    if (ExcelCell != null)
                    {
                        // Blank cells are skipped. Values are copied as plain strings, without the
                        // apostrophe prefix used on the measurements sheet.
                        SetExcelCell(DestinationSetupWorksheet, 8 + SetupNumber, I + 1, ExcelCell);
                    }
                }
            }

            if (Get_Percent_Done == true || Verbose == true)
            {
                if (Verbose == true)
                {
                    Console.Out.WriteLine("100% Complete\0");
                }
                else
                {
                    Console.Out.WriteLine("100\0");
                }
            }

            //save xls workbook and close Excel server
            try
            {
                // Drops the last four characters of the input path, so "C:\data\SURVEY.CSV"
                // becomes "C:\data\SURVEY". Excel then adds the extension for the xlExcel8 format.
                DestinationWorkbook.SaveAs(ExcelWorkbookPath.Substring(0, ExcelWorkbookPath.Length - 4), Microsoft.Office.Interop.Excel.XlFileFormat.xlExcel8, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception) 
            { 
                // The Excel teardown below still runs, and clearing Verbose keeps "Conversion
                // completed" from being printed for a workbook that was not saved.
                Console.Error.WriteLine("Workbook failed to save!");
                Verbose = false;
            }

            // Collecting first lets the runtime wrappers for the many temporary Cells and Range
            // objects be finalized. Without that, the Excel processes can stay alive after Quit.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Marshal.ReleaseComObject(SourceWorksheet);
            Marshal.ReleaseComObject(DestinationWorksheet);
            Marshal.ReleaseComObject(DestinationSetupWorksheet);

            // Closing with false discards unsaved changes. The destination has already been saved,
            // or its failed save reported, and the source CSV is never written back.
            DestinationWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
            SourceWorkbook.Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

            Marshal.ReleaseComObject(SourceWorkbook);
            Marshal.ReleaseComObject(DestinationWorkbook);

            Source.Quit();
            Destination.Quit();

            Marshal.ReleaseComObject(Source);
            Marshal.ReleaseComObject(Destination);

            if (Verbose == true)
            {
                Console.WriteLine("Conversion completed\0");
            }
        }
    }
}
