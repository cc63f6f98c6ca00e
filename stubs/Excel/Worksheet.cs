// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel):
// a worksheet keeping its cells (value, number format, fill, font, comment) in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// WorksheetClass keeps its cells in a dictionary keyed by row and column and guarded by Sync.
    /// A Cell is stored once GetOrAdd is asked for it. UsedRange bounds the stored cells.
    /// InsertShiftDown and DeleteShiftUp re-key cells to move them and, like Excel, refuse to push
    /// a cell that holds a value or comment off the sheet.
    /// </summary>
    public interface Worksheet
    {
        string Name { get; }
        dynamic Parent { get; }
        Range Cells { get; }
        RangeIndexer Range { get; }
        Range UsedRange { get; }
    }

    public class WorksheetClass : Worksheet
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        // The interop reports a refused sheet operation with this HRESULT.
        internal const int RefusedHResult = unchecked((int)0x800A03EC);

        internal readonly object Sync = new object();
        private readonly Dictionary<(int Row, int Column), Cell> cells = new Dictionary<(int, int), Cell>();

        internal WorksheetClass(WorkbookClass book, string name)
        {
            Book = book;
            Name = name;
        }

        internal WorkbookClass Book { get; }

        public string Name { get; }

        public dynamic Parent => Book;

        public Range Cells => new RangeClass(this, 1, 1, MaxRows, MaxColumns);

        public RangeIndexer Range => new RangeIndexer((cell1, cell2) =>
        {
            RangeClass first = ToRange(cell1);
            RangeClass second = RangeClass.IsMissing(cell2) ? first : ToRange(cell2);
            int top = Math.Min(first.Row, second.Row);
            int left = Math.Min(first.Column, second.Column);
            return new RangeClass(this, top, left,
                Math.Max(first.LastRow, second.LastRow) - top + 1, Math.Max(first.LastColumn, second.LastColumn) - left + 1);
        });

        public Range UsedRange
        {
            get
            {
                lock (Sync)
                {
                    if (cells.Count == 0)
                    {
                        return new RangeClass(this, 1, 1, 1, 1);
                    }
                    int top = cells.Keys.Min(k => k.Row);
                    int left = cells.Keys.Min(k => k.Column);
                    return new RangeClass(this, top, left,
                        cells.Keys.Max(k => k.Row) - top + 1, cells.Keys.Max(k => k.Column) - left + 1);
                }
            }
        }

        private RangeClass ToRange(object cell)
        {
            if (cell is RangeClass range)
            {
                if (range.Sheet != this)
                {
                    throw new COMException("The range is on another sheet", RefusedHResult);
                }
                return range;
            }
            return RangeClass.Parse(this, Convert.ToString(cell));
        }

        // Callers hold Sync.
        internal Cell Get(int row, int column)
        {
            cells.TryGetValue((row, column), out Cell cell);
            return cell;
        }

        // Callers hold Sync.
        internal Cell GetOrAdd(int row, int column)
        {
            if (!cells.TryGetValue((row, column), out Cell cell))
            {
                cell = new Cell();
                cells.Add((row, column), cell);
            }
            return cell;
        }

        // Cells in the columns of the range, from its first row down, move down by its height;
        // the new cells take the formats of the cells above them.
        internal void InsertShiftDown(int row, int column, int rows, int columns)
        {
            lock (Sync)
            {
                var moving = cells.Where(c => c.Key.Row >= row && c.Key.Column >= column && c.Key.Column < column + columns)
                    .OrderByDescending(c => c.Key.Row).ToList();
                if (moving.Any(c => c.Key.Row + rows > MaxRows && !c.Value.IsEmpty))
                {
                    throw new COMException("Cannot shift nonblank cells off the worksheet", RefusedHResult);
                }
                foreach (var c in moving)
                {
                    cells.Remove(c.Key);
                    if (c.Key.Row + rows <= MaxRows)
                    {
                        cells[(c.Key.Row + rows, c.Key.Column)] = c.Value;
                    }
                }
                for (int col = column; col < column + columns; col++)
                {
                    Cell above = row > 1 ? Get(row - 1, col) : null;
                    for (int r = row; r < row + rows && above != null; r++)
                    {
                        GetOrAdd(r, col).CopyFormatFrom(above);
                    }
                }
            }
        }

        // The range's cells go; cells below it in its columns move up by its height.
        internal void DeleteShiftUp(int row, int column, int rows, int columns)
        {
            lock (Sync)
            {
                var inColumns = cells.Where(c => c.Key.Column >= column && c.Key.Column < column + columns && c.Key.Row >= row)
                    .OrderBy(c => c.Key.Row).ToList();
                foreach (var c in inColumns)
                {
                    cells.Remove(c.Key);
                }
                foreach (var c in inColumns.Where(c => c.Key.Row >= row + rows))
                {
                    cells[(c.Key.Row - rows, c.Key.Column)] = c.Value;
                }
            }
        }
    }

    internal sealed class Cell
    {
        public object Value;
        public string NumberFormat = "General";
        public double InteriorColor = 16777215;
        public double FontColor;
        public string FontName = "Calibri";
        public double FontSize = 11;
        public bool FontBold;
        public CommentClass Comment;

        public bool IsEmpty => Value == null && Comment == null;

        public void CopyFormatFrom(Cell other)
        {
            NumberFormat = other.NumberFormat;
            InteriorColor = other.InteriorColor;
            FontColor = other.FontColor;
            FontName = other.FontName;
            FontSize = other.FontSize;
            FontBold = other.FontBold;
        }
    }
}
