// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel):
// a rectangular range of a worksheet that reads and writes the sheet's cells in memory.
// As through the interop, numbers are kept as double and dates as serial numbers shown with a date format.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public interface Range
    {
        dynamic this[object RowIndex, object ColumnIndex] { get; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        int Count { get; }
        RangeIndexer Offset { get; }
        RangeIndexer Resize { get; }
        AddressIndexer Address { get; }
        dynamic Value { get; set; }
        void set_Value(object RangeValueDataType, object value);
        dynamic Value2 { get; set; }
        dynamic NumberFormat { get; set; }
        Interior Interior { get; }
        Font Font { get; }
        Comment Comment { get; }
        Comment AddComment(object Text = null);
        dynamic Insert(object Shift = null, object CopyOrigin = null);
        dynamic Delete(object Shift = null);
        Worksheet Worksheet { get; }
        Application Application { get; }
    }

    public class RangeClass : Range
    {
        private enum CountBy { Cells, Rows, Columns }

        private readonly CountBy countBy;

        internal RangeClass(WorksheetClass sheet, int row, int column, int rows, int columns)
            : this(sheet, row, column, rows, columns, CountBy.Cells)
        {
        }

        private RangeClass(WorksheetClass sheet, int row, int column, int rows, int columns, CountBy countBy)
        {
            if (row < 1 || column < 1 || rows < 1 || columns < 1
                || row + rows - 1 > WorksheetClass.MaxRows || column + columns - 1 > WorksheetClass.MaxColumns)
            {
                throw new COMException("The range is outside the worksheet", WorksheetClass.RefusedHResult);
            }
            Sheet = sheet;
            Row = row;
            Column = column;
            RowCount = rows;
            ColumnCount = columns;
            this.countBy = countBy;
        }

        internal WorksheetClass Sheet { get; }
        internal int Row { get; }
        internal int Column { get; }
        internal int RowCount { get; }
        internal int ColumnCount { get; }
        internal int LastRow => Row + RowCount - 1;
        internal int LastColumn => Column + ColumnCount - 1;

        // Like the interop's default member: the cell at a 1-based row and column from this range's
        // top-left cell, which may lie outside the range.
        public dynamic this[object RowIndex, object ColumnIndex]
            => new RangeClass(Sheet, Row + Convert.ToInt32(RowIndex) - 1, Column + Convert.ToInt32(ColumnIndex) - 1, 1, 1);

        public Range Cells => this;

        public Range Rows => new RangeClass(Sheet, Row, Column, RowCount, ColumnCount, CountBy.Rows);

        public Range Columns => new RangeClass(Sheet, Row, Column, RowCount, ColumnCount, CountBy.Columns);

        public int Count => countBy == CountBy.Rows ? RowCount : countBy == CountBy.Columns ? ColumnCount : RowCount * ColumnCount;

        public RangeIndexer Offset => new RangeIndexer((rowOffset, columnOffset) => new RangeClass(Sheet,
            Row + (IsMissing(rowOffset) ? 0 : Convert.ToInt32(rowOffset)),
            Column + (IsMissing(columnOffset) ? 0 : Convert.ToInt32(columnOffset)), RowCount, ColumnCount));

        public RangeIndexer Resize => new RangeIndexer((rowSize, columnSize) => new RangeClass(Sheet, Row, Column,
            IsMissing(rowSize) ? RowCount : Convert.ToInt32(rowSize),
            IsMissing(columnSize) ? ColumnCount : Convert.ToInt32(columnSize)));

        public AddressIndexer Address => new AddressIndexer(this);

        public dynamic Value
        {
            get => Read(asValue2: false);
            set => Write(value);
        }

        /// <summary>
        /// RangeValueDataType is ignored in this stub, so each call writes as a plain Value
        /// assignment, unlike Excel, which honours the type argument.
        /// </summary>
        public void set_Value(object RangeValueDataType, object value) => Write(value);

        public dynamic Value2
        {
            get => Read(asValue2: true);
            set => Write(value);
        }

        public dynamic NumberFormat
        {
            get => Uniform(c => c.NumberFormat);
            set => Apply(c => c.NumberFormat = Convert.ToString((object)value, CultureInfo.InvariantCulture));
        }

        public Interior Interior => new InteriorClass(this);

        public Font Font => new FontClass(this);

        public Comment Comment
        {
            get
            {
                lock (Sheet.Sync)
                {
                    return Sheet.Get(Row, Column)?.Comment;
                }
            }
        }

        public Comment AddComment(object Text = null)
        {
            lock (Sheet.Sync)
            {
                Cell cell = Sheet.GetOrAdd(Row, Column);
                if (cell.Comment != null)
                {
                    // The interop refuses a second comment on a cell.
                    throw new COMException("The cell already has a comment", WorksheetClass.RefusedHResult);
                }
                cell.Comment = new CommentClass(IsMissing(Text) ? "" : Convert.ToString(Text, CultureInfo.InvariantCulture));
                return cell.Comment;
            }
        }

        // Callers shift down and take formats from above, the only direction and origin kept here.
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            Sheet.InsertShiftDown(Row, Column, RowCount, ColumnCount);
            return true;
        }

        // Callers shift up, the only direction kept here.
        public dynamic Delete(object Shift = null)
        {
            Sheet.DeleteShiftUp(Row, Column, RowCount, ColumnCount);
            return true;
        }

        public Worksheet Worksheet => Sheet;

        public Application Application => Sheet.Book.Application;

        internal static bool IsMissing(object value) => value == null || value is Missing;

        internal static RangeClass Parse(WorksheetClass sheet, string address)
        {
            // Only A1-style cell or cell:cell references with up to three column letters parse
            // here; names, whole rows or columns such as A:A and comma unions throw, unlike Excel,
            // which accepts them.
            Match m = Regex.Match(address ?? "", @"^\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");
            if (!m.Success)
            {
                throw new COMException("Not a cell reference: " + address, WorksheetClass.RefusedHResult);
            }
            int row1 = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int col1 = ColumnNumber(m.Groups[1].Value);
            int row2 = m.Groups[3].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : row1;
            int col2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : col1;
            return new RangeClass(sheet, Math.Min(row1, row2), Math.Min(col1, col2), Math.Abs(row2 - row1) + 1, Math.Abs(col2 - col1) + 1);
        }

        internal string GetAddress(object rowAbsolute, object columnAbsolute, object external)
        {
            bool absRow = IsMissing(rowAbsolute) || Convert.ToBoolean(rowAbsolute);
            bool absCol = IsMissing(columnAbsolute) || Convert.ToBoolean(columnAbsolute);
            string CellName(int row, int column) => (absCol ? "$" : "") + ColumnName(column) + (absRow ? "$" : "") + row;
            string address = CellName(Row, Column);
            if (RowCount > 1 || ColumnCount > 1)
            {
                address += ":" + CellName(LastRow, LastColumn);
            }
            // The external form here never quotes names, unlike Excel, which wraps book and sheet
            // names that contain spaces in single quotes, as in '[My Book]Sheet 1'!$A$1.
            return !IsMissing(external) && Convert.ToBoolean(external) ? "[" + Sheet.Book.Name + "]" + Sheet.Name + "!" + address : address;
        }

        private static int ColumnNumber(string letters)
        {
            int number = 0;
            foreach (char c in letters.ToUpperInvariant())
            {
                number = number * 26 + (c - 'A' + 1);
            }
            return number;
        }

        private static string ColumnName(int column)
        {
            string name = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name;
        }

        // One cell gives its value; several give a 1-based [rows, columns] array, as through the interop.
        private object Read(bool asValue2)
        {
            lock (Sheet.Sync)
            {
                if (RowCount == 1 && ColumnCount == 1)
                {
                    return ReadCell(Sheet.Get(Row, Column), asValue2);
                }
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { RowCount, ColumnCount }, new[] { 1, 1 });
                for (int r = 0; r < RowCount; r++)
                {
                    for (int c = 0; c < ColumnCount; c++)
                    {
                        values[r + 1, c + 1] = ReadCell(Sheet.Get(Row + r, Column + c), asValue2);
                    }
                }
                return values;
            }
        }

        private static object ReadCell(Cell cell, bool asValue2)
        {
            if (cell?.Value is double serial && !asValue2 && IsDateFormat(cell.NumberFormat))
            {
                return DateTime.FromOADate(serial);
            }
            return cell?.Value;
        }

        // A two-dimensional array fills the range from its first element (cells past the array's
        // end show #N/A); any other value goes into every cell of the range.
        private void Write(object value)
        {
            lock (Sheet.Sync)
            {
                var array = value as object[,];
                for (int r = 0; r < RowCount; r++)
                {
                    for (int c = 0; c < ColumnCount; c++)
                    {
                        object item = value;
                        if (array != null)
                        {
                            // Cells past the array get the text "#N/A" in this stub, while Excel
                            // writes the #N/A error value, which reads back as an error code
                            // rather than a string.
                            item = r < array.GetLength(0) && c < array.GetLength(1)
                                ? array[array.GetLowerBound(0) + r, array.GetLowerBound(1) + c]
                                : "#N/A";
                        }
                        WriteCell(Sheet.GetOrAdd(Row + r, Column + c), item);
                    }
                }
            }
        }

        private static void WriteCell(Cell cell, object value)
        {
            switch (value)
            {
                case null:
                case Missing:
                case string s when s.Length == 0:
                    cell.Value = null;
                    break;
                case DateTime date:
                    cell.Value = date.ToOADate();
                    if (cell.NumberFormat == "General")
                    {
                        cell.NumberFormat = date.TimeOfDay == TimeSpan.Zero ? "m/d/yyyy" : "m/d/yyyy h:mm";
                    }
                    break;
                // Strings are stored as text exactly as given, unlike Excel, which turns text such
                // as "42" into a number and text starting with "=" into a formula.
                case string:
                case bool:
                    cell.Value = value;
                    break;
                case IConvertible number when !(value is char):
                    cell.Value = number.ToDouble(CultureInfo.InvariantCulture);
                    break;
                default:
                    cell.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    break;
            }
        }

        private static bool IsDateFormat(string format)
        {
            // Quoted text and [colour]/[$-locale] sections are not date codes.
            string codes = Regex.Replace(format ?? "", "\"[^\"]*\"|\\[[^\\]]*\\]", "");
            return codes != "General" && Regex.IsMatch(codes, "[dmyhs]", RegexOptions.IgnoreCase);
        }

        // A property read over several cells gives null when they differ, as through the interop.
        internal object Uniform<T>(Func<Cell, T> read)
        {
            lock (Sheet.Sync)
            {
                object first = null;
                for (int r = 0; r < RowCount; r++)
                {
                    for (int c = 0; c < ColumnCount; c++)
                    {
                        object current = read(Sheet.Get(Row + r, Column + c) ?? new Cell());
                        if (r == 0 && c == 0)
                        {
                            first = current;
                        }
                        else if (!Equals(first, current))
                        {
                            return null;
                        }
                    }
                }
                return first;
            }
        }

        internal void Apply(Action<Cell> write)
        {
            lock (Sheet.Sync)
            {
                for (int r = 0; r < RowCount; r++)
                {
                    for (int c = 0; c < ColumnCount; c++)
                    {
                        write(Sheet.GetOrAdd(Row + r, Column + c));
                    }
                }
            }
        }
    }
}
