/*
 * Captures the values and basic formatting of an Excel range so they can be written back later,
 * either to the same range or to another range of the same size. The constructor reads every cell
 * once into parallel arrays indexed from zero, and Restore walks the destination cell by cell
 * writing them back. Only the value, number format, fill colour, font colour, font name, font size
 * and bold flag are kept.
 */
using Microsoft.Office.Interop.Excel;
using NLog;
using System;

namespace MELTANO.ComLibrary
{
    internal class RangeSnapshot
    {
        /// <summary>
        /// Values and Formats are private and are read back only by Restore.
        /// </summary>
        private object[,] Values { get; }
        private string[,] Formats { get; }
        public double[,] BackgroundColors { get; }
        public double[,] FontColors { get; }
        public string[,] FontNames { get; }
        public double[,] FontSizes { get; }
        public bool[,] FontBold { get; }
        private readonly int rowCount;
        private readonly int colCount;

        public RangeSnapshot(Microsoft.Office.Interop.Excel.Range sourceRange)
        {
            rowCount = sourceRange.Rows.Count;
            colCount = sourceRange.Columns.Count;

            Values = new object[rowCount, colCount];
            Formats = new string[rowCount, colCount];
            BackgroundColors = new double[rowCount, colCount];
            FontColors = new double[rowCount, colCount];
            FontNames = new string[rowCount, colCount];
            FontSizes = new double[rowCount, colCount];
            FontBold = new bool[rowCount, colCount];

            // Excel cells are indexed from 1, so the cell at (row, col) lands in array slot (row -
            // 1, col - 1); cell 1,1 goes to [0,0].
            for (int row = 1; row <= rowCount; row++)
            {
                for (int col = 1; col <= colCount; col++)
                {
                    var cell = sourceRange.Cells[row, col] as Microsoft.Office.Interop.Excel.Range;

                    // Value2 returns dates and currency as plain numbers, so they are stored
                    // without their date or currency type.
                    Values[row - 1, col - 1] = cell?.Value2;
                    Formats[row - 1, col - 1] = cell?.NumberFormat ?? "";
                    BackgroundColors[row - 1, col - 1] = cell?.Interior.Color ?? 0;
                    FontColors[row - 1, col - 1] = cell?.Font.Color ?? 0;
                    FontNames[row - 1, col - 1] = cell?.Font.Name ?? "";
                    // If the cell cannot be obtained, neutral defaults are stored: an empty format
                    // and font name, colour 0, size 11 and not bold.
                    FontSizes[row - 1, col - 1] = cell?.Font.Size ?? 11;
                    FontBold[row - 1, col - 1] = cell?.Font.Bold ?? false;
                }
            }
        }

        public void Restore(Microsoft.Office.Interop.Excel.Range destinationRange)
        {
            int destRows = destinationRange.Rows.Count;
            int destCols = destinationRange.Columns.Count;

            // Both dimensions must match exactly; a 3x2 snapshot restored to a 2x3 range throws
            // before anything is written.
            if (destRows != rowCount || destCols != colCount)
                throw new InvalidOperationException("Destination range does not match snapshot dimensions.");

            for (int row = 1; row <= rowCount; row++)
            {
                for (int col = 1; col <= colCount; col++)
                {
                    var cell = destinationRange.Cells[row, col] as Microsoft.Office.Interop.Excel.Range;
                    cell.Value2 = Values[row - 1, col - 1];
                    // The format is written after the value, so the saved format is the one left
                    // on the cell.
                    cell.NumberFormat = Formats[row - 1, col - 1];
                    cell.Interior.Color = BackgroundColors[row - 1, col - 1];
                    cell.Font.Color = FontColors[row - 1, col - 1];
                    cell.Font.Name = FontNames[row - 1, col - 1];
                    cell.Font.Size = FontSizes[row - 1, col - 1];
                    cell.Font.Bold = FontBold[row - 1, col - 1];
                }
            }
        }
    }
}
