// Stand-in for Microsoft Excel driven through COM (Microsoft.Office.Interop.Excel), which these
// machines do not have. It holds only the types and members that Program.cs calls, written from
// those calls, and does Excel's part of the work: it opens a CSV, keeps the cells and their
// formatting, and saves an Excel 97-2003 workbook through NPOI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlHAlign
    {
        xlHAlignCenter
    }

    public enum XlFileFormat
    {
        xlExcel8
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange
    }

    /// <summary>
    /// One Excel instance. Nothing is shown on this machine, so Visible is only kept.
    /// </summary>
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public bool Visible { get; set; }

        /// <summary>
        /// The active sheet of the workbook opened or added last.
        /// </summary>
        public _Worksheet ActiveSheet
        {
            get { return Workbooks.All[Workbooks.All.Count - 1].Worksheets.Active; }
        }

        public void Quit()
        {
            Workbooks.All.Clear();
        }
    }

    public class Workbooks
    {
        internal readonly List<_Workbook> All = new List<_Workbook>();

        /// <summary>
        /// Opens a CSV as Excel does: one sheet, one row a line, blank lines
        /// kept as empty rows, and each field entered as if typed. TextFieldParser would drop the
        /// blank lines and so move the rows below them, hence the split here.
        /// </summary>
        public _Workbook Open(object Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            string Text = File.ReadAllText((string)Filename);
            _Workbook Workbook = Add();
            _Worksheet Sheet = Workbook.Worksheets.Active;
            StringBuilder Field = new StringBuilder();
            bool Quoted = false;
            int Row = 1;
            int Column = 1;
            for (int I = 0; I <= Text.Length; I++)
            {
                char Character = I < Text.Length ? Text[I] : '\n';
                if (Quoted)
                {
                    if (Character != '"')
                    {
                        Field.Append(Character);
                    }
                    else if (I + 1 < Text.Length && Text[I + 1] == '"')
                    {
                        Field.Append('"');
                        I++;
                    }
                    else
                    {
                        Quoted = false;
                    }
                }
                else if (Character == '"')
                {
                    Quoted = true;
                }
                else if (Character == ',' || Character == '\n')
                {
                    Sheet.Cells[Row, Column].Value2 = Field.ToString();
                    Field.Clear();
                    Row += Character == '\n' ? 1 : 0;
                    Column = Character == '\n' ? 1 : Column + 1;
                }
                else if (Character != '\r')
                {
                    Field.Append(Character);
                }
            }
            return Workbook;
        }

        /// <summary>
        /// A new workbook with one sheet.
        /// </summary>
        public _Workbook Add()
        {
            _Workbook Workbook = new _Workbook(this);
            Workbook.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            All.Add(Workbook);
            return Workbook;
        }
    }

    public class _Workbook
    {
        private readonly Workbooks Owner;

        internal _Workbook(Workbooks Owner)
        {
            this.Owner = Owner;
        }

        public Sheets Worksheets { get; } = new Sheets();

        /// <summary>
        /// Drops the workbook without saving it; Program.cs always closes with SaveChanges false.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            Owner.All.Remove(this);
        }

        /// <summary>
        /// Writes the sheets in their order as an Excel 97-2003 (BIFF8) file, the one format that
        /// Program.cs asks for, adding ".xls" when the name has no extension.
        /// </summary>
        public void SaveAs(object Filename, XlFileFormat FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            string Name = (string)Filename;
            if (Path.HasExtension(Name) == false)
            {
                Name += ".xls";
            }
            HSSFWorkbook Book = new HSSFWorkbook();
            Dictionary<string, ICellStyle> Styles = new Dictionary<string, ICellStyle>();
            foreach (_Worksheet Sheet in Worksheets.All)
            {
                ISheet Written = Book.CreateSheet(Sheet.Name);
                foreach (KeyValuePair<(int Row, int Column), Cell> Entry in Sheet.Data)
                {
                    IRow Row = Written.GetRow(Entry.Key.Row - 1) ?? Written.CreateRow(Entry.Key.Row - 1);
                    ICell WrittenCell = Row.CreateCell(Entry.Key.Column - 1);
                    if (Entry.Value.Value is double Number)
                    {
                        WrittenCell.SetCellValue(Number);
                    }
                    else if (Entry.Value.Value != null)
                    {
                        WrittenCell.SetCellValue((string)Entry.Value.Value);
                    }
                    WrittenCell.CellStyle = StyleOf(Book, Styles, Entry.Value);
                }
                foreach ((int Row1, int Column1, int Row2, int Column2) Area in Sheet.Merged)
                {
                    Written.AddMergedRegion(new CellRangeAddress(Area.Row1 - 1, Area.Row2 - 1, Area.Column1 - 1, Area.Column2 - 1));
                }
            }
            using (FileStream Stream = File.Create(Name))
            {
                Book.Write(Stream);
            }
        }

        // One style for each mix of formatting, since a BIFF8 file holds only a few thousand.
        private static ICellStyle StyleOf(HSSFWorkbook Book, Dictionary<string, ICellStyle> Styles, Cell Cell)
        {
            string Key = Cell.Bold + "|" + Cell.FontName + "|" + Cell.FontSize + "|" + Cell.Alignment + "|" + Cell.NumberFormat;
            if (Styles.TryGetValue(Key, out ICellStyle Style) == false)
            {
                Style = Book.CreateCellStyle();
                IFont Font = Book.CreateFont();
                Font.IsBold = Cell.Bold;
                Font.FontName = Cell.FontName ?? Font.FontName;
                Font.FontHeightInPoints = Cell.FontSize ?? Font.FontHeightInPoints;
                Style.SetFont(Font);
                Style.Alignment = Cell.Alignment == XlHAlign.xlHAlignCenter ? HorizontalAlignment.Center : HorizontalAlignment.General;
                Style.DataFormat = Book.CreateDataFormat().GetFormat(Cell.NumberFormat ?? "General");
                Styles[Key] = Style;
            }
            return Style;
        }
    }

    public class Sheets
    {
        internal readonly List<_Worksheet> All = new List<_Worksheet>();

        internal _Worksheet Active;

        /// <summary>
        /// Only the form that Program.cs uses, with no position: the new sheet goes before the
        /// active one and becomes active.
        /// </summary>
        public _Worksheet Add(object Before, object After, object Count, object Type)
        {
            _Worksheet Sheet = new _Worksheet();
            All.Insert(Active == null ? 0 : All.IndexOf(Active), Sheet);
            Active = Sheet;
            return Sheet;
        }
    }

    internal class Cell
    {
        internal object Value;
        internal string NumberFormat;
        internal string FontName;
        internal double? FontSize;
        internal bool Bold;
        internal XlHAlign? Alignment;
    }

    public class _Worksheet
    {
        internal readonly SortedDictionary<(int Row, int Column), Cell> Data = new SortedDictionary<(int Row, int Column), Cell>();

        internal readonly List<(int Row1, int Column1, int Row2, int Column2)> Merged = new List<(int Row1, int Column1, int Row2, int Column2)>();

        public string Name { get; set; }

        /// <summary>
        /// The whole grid, as in Excel 2007 and later.
        /// </summary>
        public Range Cells
        {
            get { return new Range(this, 1, 1, 1048576, 16384); }
        }

        public Range Range
        {
            get { return Cells; }
        }
    }

    public class Range
    {
        private readonly _Worksheet Sheet;
        private readonly int Row1;
        private readonly int Column1;
        private readonly int Row2;
        private readonly int Column2;

        internal Range(_Worksheet Sheet, int Row1, int Column1, int Row2, int Column2)
        {
            this.Sheet = Sheet;
            this.Row1 = Row1;
            this.Column1 = Column1;
            this.Row2 = Row2;
            this.Column2 = Column2;
        }

        /// <summary>
        /// One cell, counted from this range's top left. Setting it writes the given range's value
        /// into that cell, as it stands.
        /// </summary>
        public Range this[int Row, int Column]
        {
            get { return new Range(Sheet, Row1 + Row - 1, Column1 + Column - 1, Row1 + Row - 1, Column1 + Column - 1); }
            set
            {
                object Copied = value.Value2;
                this[Row, Column].Each(Cell => Cell.Value = Copied);
            }
        }

        public Range this[Range Cell1, Range Cell2]
        {
            get { return new Range(Sheet, Cell1.Row1, Cell1.Column1, Cell2.Row2, Cell2.Column2); }
        }

        /// <summary>
        /// Dates are not recognised, so Value reads the same as Value2.
        /// </summary>
        public object Value
        {
            get { return Value2; }
        }

        /// <summary>
        /// The top left cell's value, null when it is empty. Text is entered as Excel takes typed
        /// text: a leading apostrophe keeps the rest as text, a number becomes a number, anything
        /// else stays text, and empty text empties the cell.
        /// </summary>
        public object Value2
        {
            get
            {
                Cell Cell;
                return Sheet.Data.TryGetValue((Row1, Column1), out Cell) ? Cell.Value : null;
            }
            set
            {
                object Entered = value;
                string Text = value as string;
                double Number;
                if (Text == "")
                {
                    Entered = null;
                }
                else if (Text != null && Text[0] == '\'')
                {
                    Entered = Text.Substring(1);
                }
                else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out Number) && double.IsFinite(Number))
                {
                    Entered = Number;
                }
                Each(Cell => Cell.Value = Entered);
            }
        }

        public string NumberFormat
        {
            set { Each(Cell => Cell.NumberFormat = value); }
        }

        public XlHAlign HorizontalAlignment
        {
            set { Each(Cell => Cell.Alignment = value); }
        }

        public Font Font
        {
            get { return new Font(this); }
        }

        /// <summary>
        /// Across = true merges each row of the range on its own.
        /// </summary>
        public void Merge(bool Across)
        {
            for (int Row = Row1; Row <= (Across ? Row2 : Row1); Row++)
            {
                Sheet.Merged.Add((Row, Column1, Across ? Row : Row2, Column2));
            }
        }

        internal void Each(Action<Cell> Change)
        {
            for (int Row = Row1; Row <= Row2; Row++)
            {
                for (int Column = Column1; Column <= Column2; Column++)
                {
                    Cell Cell;
                    if (Sheet.Data.TryGetValue((Row, Column), out Cell) == false)
                    {
                        Cell = new Cell();
                        Sheet.Data[(Row, Column)] = Cell;
                    }
                    Change(Cell);
                }
            }
        }
    }

    public class Font
    {
        private readonly Range Owner;

        internal Font(Range Owner)
        {
            this.Owner = Owner;
        }

        public string Name
        {
            set { Owner.Each(Cell => Cell.FontName = value); }
        }

        public double Size
        {
            set { Owner.Each(Cell => Cell.FontSize = value); }
        }

        public bool Bold
        {
            set { Owner.Each(Cell => Cell.Bold = value); }
        }
    }
}

/// <summary>
/// Stand-in for System.Runtime.InteropServices.Marshal.ReleaseComObject, which on this runtime
/// throws PlatformNotSupportedException for every object. Declared in the global namespace, where
/// C# finds it before the class that Program.cs's using brings in. The Excel objects above are
/// plain objects with nothing to release, so it returns 0, the count of references left.
/// </summary>
public static class Marshal
{
    public static int ReleaseComObject(object Object)
    {
        return 0;
    }
}
