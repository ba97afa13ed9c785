/*
 * End-to-end tests that run the built converter as its own dotnet process on copies of a sample
 * survey CSV and check what it produces. SampleFolder puts the sample, changed or not, into a
 * fresh temporary folder. Run starts the program there and collects standard output and error.
 * Saved and At read the resulting LINE12.xls back through NPOI by A1-style address. Good runs are
 * checked cell by cell on both sheets, switches by the exact output lines, and refusals by the
 * first error line plus the absence of any .xls file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Xunit;

namespace ExcelManualConverter.Tests
{
    // Each test runs the built program as a user does, in a temporary folder that holds a copy of
    // samples/LINE12.CSV, and reads the saved workbook back with NPOI.
    public class ConverterTests
    {
        /// <summary>
        /// Read once for the class from the copy beside the test assembly; each test gets its own
        /// written copy, so changing an array from Select or ToArray leaves this one untouched.
        /// </summary>
        private static readonly string[] SampleLines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "LINE12.CSV"));

        private static string SampleFolder(string[] Lines)
        {
            // A new folder for every call means an .xls read or looked for can only come from that
            // test's own run.
            string Folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllLines(Path.Combine(Folder, "LINE12.CSV"), Lines);
            // The lower-case copy is what the extension refusal is given.
            File.WriteAllLines(Path.Combine(Folder, "line12.csv"), Lines);
            return Folder;
        }

        private static (string Output, string Error) Run(string Folder, params string[] Arguments)
        {
            // Running in the folder means the program finds the CSV by its bare name and saves the
            // workbook next to it.
            ProcessStartInfo Start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ExcelManualConverter.dll"));
            foreach (string Argument in Arguments)
            {
                Start.ArgumentList.Add(Argument);
            }
            using (Process Program = Process.Start(Start))
            {
                // Error is read asynchronously while Output is read to its end. Reading both
                // streams one after the other could hang if the program filled the error pipe
                // while the test still waited on output.
                var Error = Program.StandardError.ReadToEndAsync();
                string Output = Program.StandardOutput.ReadToEnd();
                Program.WaitForExit();
                return (Output, Error.Result);
            }
        }

        private static HSSFWorkbook Saved(string Folder)
        {
            // HSSFWorkbook reads the whole stream in its constructor, so the file can be closed
            // before the workbook is used.
            using (FileStream Stream = File.OpenRead(Path.Combine(Folder, "LINE12.xls")))
            {
                return new HSSFWorkbook(Stream);
            }
        }

        private static ICell At(ISheet Sheet, string Address)
        {
            CellReference Reference = new CellReference(Address);
            // CellReference turns "B10" into zero-based row 9 and column 1. A row that was never
            // written comes back null, so a missing cell makes the test throw rather than fail an
            // assertion.
            return Sheet.GetRow(Reference.Row).GetCell(Reference.Col);
        }

        private static string[] Lines(string Output)
        {
            // Only trailing newlines are trimmed, so a "\0" at the end of a line stays part of
            // that line; "a\nb\n" gives two items, and empty output gives one empty item.
            return Output.TrimEnd('\n').Split('\n');
        }

        [Fact]
        public void ConvertWritesBothTabsWithoutTheScanRows()
        {
            string Folder = SampleFolder(SampleLines);
            // VISIBLE only shows the Excel that builds the workbook; it is still saved.
            Assert.Equal("", Run(Folder, "LINE12.CSV", "VISIBLE").Error);
            HSSFWorkbook Book = Saved(Folder);

            Assert.Equal(2, Book.NumberOfSheets);
            ISheet List = Book.GetSheetAt(0);
            ISheet Setup = Book.GetSheetAt(1);
            Assert.Equal(("ID_LIST", "GAGE_SETUP"), (List.SheetName, Setup.SheetName));

            Assert.Equal("Measurements", At(List, "A1").StringCellValue);
            Assert.True(At(List, "A1").CellStyle.GetFont(Book).IsBold);
            Assert.Equal(HorizontalAlignment.Center, At(List, "A1").CellStyle.Alignment);
            // FormatAsString gives each merged region as text such as "A1:H1", so regions can be
            // matched by address.
            string[] Merged = List.MergedRegions.Select(Area => Area.FormatAsString()).ToArray();
            Assert.Contains("A1:H1", Merged);
            Assert.Contains("A3:B3", Merged);
            Assert.Contains("G6:H6", Merged);
            Assert.True(At(List, "E5").CellStyle.GetFont(Book).IsBold);
            string[] Block = { "The Survey Name:", "LINE12", "Survey Date:", "12/01/2026", "Survey Description:", "Pipe rack, north side", "Survey Mode:", "CTG", "Survey Type:", "MANUAL", "Erase Protection:", "False", "Location Note:", "Unit 12", "Inspector ID:", "JS" };
            // Addresses go row by row over columns A, C, E and G, so row 3 yields A3, C3, E3, G3,
            // which are the first four Block entries ("The Survey Name:", "LINE12", ...).
            Assert.Equal(Block, new[] { 3, 4, 5, 6 }.SelectMany(Row => "ACEG".Select(Column => At(List, Column + Row.ToString()).StringCellValue)));

            Assert.Equal(SampleLines[26].Split(','), List.GetRow(7).Cells.Select(Cell => Cell.StringCellValue));
            Assert.True(At(List, "R8").CellStyle.GetFont(Book).IsBold);
            Assert.Equal(new[] { "P1", "P2", "P3", "P4", "P5" }, Enumerable.Range(9, 5).Select(Row => At(List, "A" + Row).StringCellValue));
            // LastRowNum is zero-based, so 12 means row 13 (P5) is the last row and nothing is
            // written after the survey points.
            Assert.Equal(12, List.LastRowNum);
            Assert.Equal(0.248, At(List, "B10").NumericCellValue);
            // B10 came out numeric while D10 stayed text, so the test checks the cell type and not
            // only the text.
            Assert.Equal(CellType.String, At(List, "D10").CellType);
            Assert.Equal("ON", At(List, "K10").StringCellValue);

            Assert.Equal("Setup", At(Setup, "A1").StringCellValue);
            Assert.Equal("Pipe rack, north side", At(Setup, "C4").StringCellValue);
            Assert.Equal("SETUP #", At(Setup, "A8").StringCellValue);
            Assert.Equal(2, At(Setup, "A10").NumericCellValue);
            Assert.Equal("PE-TE", At(Setup, "F10").StringCellValue);
            // Row 10 is the last row of GAGE_SETUP.
            Assert.Equal(9, Setup.LastRowNum);
        }

        [Fact]
        public void SurveyWithoutScansFindsTheSetupsWhereExpected()
        {
            // With no scan rows to skip, the setups header stands right after the blank row.
            int[] ScanRows = { 30, 31, 32, 33, 36, 37, 38, 39 };
            // Index + 1 turns the zero-based index into the file's line number, so ScanRows are
            // numbered as in the sample.
            string[] Lines = SampleLines.Where((Line, Index) => ScanRows.Contains(Index + 1) == false).Select(Line => Line.Replace(",ON,", ",OFF,")).ToArray();
            string Folder = SampleFolder(Lines);
            Assert.Equal("", Run(Folder, "LINE12.CSV").Error);
            HSSFWorkbook Book = Saved(Folder);
            Assert.Equal(new[] { "P1", "P2", "P3", "P4", "P5" }, Enumerable.Range(9, 5).Select(Row => At(Book.GetSheetAt(0), "A" + Row).StringCellValue));
            Assert.Equal("D791", At(Book.GetSheetAt(1), "B10").StringCellValue);
        }

        [Fact]
        public void ProgressLinesFollowTheSwitches()
        {
            string Folder = SampleFolder(SampleLines);
            // Switches are taken in any case.
            string[] Verbose = { "Starting conversion", "0% Complete\0", "20% Complete\0", "40% Complete\0", "60% Complete\0", "80% Complete\0", "100% Complete\0", "Conversion completed\0" };
            Assert.Equal(Verbose, Lines(Run(Folder, "LINE12.CSV", "verbose").Output));
            Assert.Equal(new[] { "0", "20", "40", "60", "80", "100\0" }, Lines(Run(Folder, "LINE12.CSV", "GET_PERCENT_DONE").Output));
            Assert.Equal(new[] { "Starting conversion" }, Lines(Run(Folder, "LINE12.CSV", "SEND_START").Output));
            // With no switch, nothing at all goes to standard output.
            Assert.Equal("", Run(Folder, "LINE12.CSV").Output);

            // A save that fails is reported, and the conversion is not said to be complete.
            File.Delete(Path.Combine(Folder, "LINE12.xls"));
            // Earlier runs left LINE12.xls as a file, and CreateDirectory needs that name free. A
            // folder under that name then makes the save fail.
            Directory.CreateDirectory(Path.Combine(Folder, "LINE12.xls"));
            (string Output, string Error) Failed = Run(Folder, "LINE12.CSV", "VERBOSE");
            Assert.Equal("Workbook failed to save!\n", Failed.Error);
            // SkipLast(1) drops only "Conversion completed", so all six percent lines still appear
            // before the save fails.
            Assert.Equal(Verbose.SkipLast(1), Lines(Failed.Output));
        }

        [Fact]
        public void HideProcessStillConverts()
        {
            string Folder = SampleFolder(SampleLines);
            Assert.Equal("", Run(Folder, "LINE12.CSV", "HIDE_PROCESS").Error);
            Assert.Equal("ID_LIST", Saved(Folder).GetSheetName(0));
        }

        // Row and Line change the sample: Line replaces that row, or with no Line the file ends
        // before that row.
        [Theory]
        [InlineData(null, 0, null, "No arguments passed!")]
        [InlineData("NOPE.CSV", 0, null, "File NOPE.CSV does not exist!")]
        [InlineData("line12.csv", 0, null, "File extension csv not valid!")]
        [InlineData("LINE12.CSV", 1, "UFH: 2,Product: 21-006", "Invalid UFH!")]
        [InlineData("LINE12.CSV", 3, "LINE12.CSV,AUTO,1.05,IN,12345,5,2,0,12/01/2026,10:15:00", "The AUTO file type is not supported!")]
        [InlineData("LINE12.CSV", 1, "UFH: 1,Product: 21-007", "Datalogger file not a corrosion gage file!")]
        [InlineData("LINE12.CSV", 1, "UFH: 1,", "Datalogger file not a corrosion gage file!")]
        [InlineData("LINE12.CSV", 3, "LINE12.CSV,MANUAL,1.05,IN,12345,,2,0,12/01/2026,10:15:00", "Invalid number of survey points!")]
        [InlineData("LINE12.CSV", 33, null, "End of B-scan not found!")]
        [InlineData("LINE12.CSV", 39, null, "End of A-scan not found!")]
        [InlineData("LINE12.CSV", 3, "LINE12.CSV,MANUAL,1.05,IN,12345,5,,0,12/01/2026,10:15:00", "Invalid number of setups!")]
        [InlineData("LINE12.CSV", 41, null, "Setups section not found!")]
        public void RefusalsSayWhyAndSaveNothing(string Argument, int Row, string Line, string Message)
        {
            string[] Lines = SampleLines.ToArray();
            if (Row > 0)
            {
                Lines = Line == null ? Lines.Take(Row - 1).ToArray() : Lines.Select((Old, Index) => Index == Row - 1 ? Line : Old).ToArray();
            }
            string Folder = SampleFolder(Lines);
            string Error = (Argument == null ? Run(Folder) : Run(Folder, Argument)).Error;
            // The "\n" makes the message the whole first line of standard error, not just its
            // start.
            Assert.StartsWith(Message + "\n", Error);
            // Each refusal must leave the folder without any workbook.
            Assert.Empty(Directory.GetFiles(Folder, "*.xls"));
        }
    }
}
