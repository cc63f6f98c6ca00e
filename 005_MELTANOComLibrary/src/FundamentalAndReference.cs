/*
 * Turns instrument and field arguments passed from Excel over COM into a fundamental-and-reference
 * data request, runs it, and converts the result into a 2D array with a header row plus a list of
 * per-cell errors. DisplayCell optionally records a target cell and must be called before GetData
 * for the result to also be written to a worksheet. The public GetData normalises its arguments
 * into a definition, and the private overload executes it. ProcessResponse then sizes the array
 * with GetRowCount, fills it with Create2DArray, attaches errors, optionally writes to the sheet
 * and returns a DataContainer. Every failure is logged and surfaced to the caller as a
 * COMException.
 */
using System;
using System.Collections; // For IEnumerable
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MELTANO.Data.Content.Data;
using Microsoft.Office.Interop.Excel;
using NLog;
using Range = Microsoft.Office.Interop.Excel.Range;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;


namespace MELTANO.ComLibrary
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("AB201086-770C-4EF4-B904-751B4068FE9D")]
    [ComVisible(true)]
    public class FundamentalAndReference : IFundamentalAndReference
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Parameters _parameters = new Parameters();
        /// <summary>
        /// Target cell set by DisplayCell; when null, results are only returned and nothing is
        /// written. It stays set for later calls on the same instance.
        /// </summary>
        private Range _cell;

        public IFundamentalAndReference DisplayCell(Range cell)
        {
            // Only the top-left cell is kept, so a multi-cell range anchors output at its first
            // cell, and a null range clears the target; returning this allows
            // DisplayCell(c).GetData(...).
            _cell = cell?.Cells[1, 1];
            return this;
        }
        
        public IDataContainer GetData(object instruments, object fields, string parameters = null)
        {
            IFundamentalAndReferenceDefinition definition = MELTANO.Data.Content.Data.FundamentalAndReference.Definition();
            if (parameters != null)
            {
                // ParseInput throws a COMException on text that is not key=value pairs, so bad
                // parameters stop the request before any fields are checked.
                definition.Parameters(_parameters.ParseInput(parameters));
            }

            switch (fields)
            {
                case string field:
                    definition.Fields(new[] { field });
                    break;
                case Array fieldsArray:
                    // Excel ranges arrive as arrays, often 2D; Cast flattens them in row-major
                    // order, empty (null) cells are dropped, and a single non-string element such
                    // as a number rejects the whole call.
                    var itemList = fieldsArray.Cast<object>().ToArray();
                    itemList = itemList.Where(item => item != null).ToArray();
                    var badField = itemList.FirstOrDefault(item => (item as string) == null);
                    if (badField != null)
                    {
                        throw DefineCOMException($"Invalid fields specification. Element {badField} is type: {badField.GetType()}");
                    }

                    var fieldItems = itemList.Cast<string>().ToArray();
                    definition.Fields(fieldItems);
                    break;
                default:
                    throw DefineCOMException($"Invalid fields specification. Field {fields} is type: {fields?.GetType()}. Must be string or array of strings"); 
            }
            
            switch (instruments)
            {
                case string instrument:
                {
                    // One string may hold a list: "A, B;C" yields ["A","B","C"], and blanks from
                    // doubled separators are removed.
                    var instrumentList =
                        Regex.Split(instrument, @"[,;]").Select(s => s.Trim())
                            .Where(s => !string.IsNullOrEmpty(s))
                            .ToArray();
                    definition.Universe(instrumentList);
                }
                    break;
                case Array insArray:
                {
                    var itemList = insArray.Cast<object>().ToArray();
                    itemList = itemList.Where(item => item != null).ToArray();
                    var badIns = itemList.FirstOrDefault(item => (item as string) == null);
                    if (badIns != null)
                    {
                        throw DefineCOMException($"Invalid instruments specification. Element {badIns} is type: {badIns.GetType()}");
                    }

                    var instrumentItems = itemList.Cast<string>().ToArray();
                    definition.Universe(instrumentItems);
                }
                    break;
                default:
                    throw DefineCOMException($"Invalid instruments specification. Instrument {instruments} is type {instruments?.GetType()}. Must be string or array of strings");
            }

            return GetData(definition);
        }
        
        /// <summary>
        /// A non-success result throws inside the try, so it also reaches the catch and is wrapped
        /// again with the first exception as its inner exception.
        /// </summary>
        private IDataContainer GetData(IFundamentalAndReferenceDefinition definition)
        {
            try
            {
                var result = definition.GetData();
                if (result.IsSuccess)
                {
                    return ProcessResponse(result.Data);
                }
                throw DefineCOMException($"Fundamental request failed. {result.HttpStatus}");
            }
            catch (Exception ex)
            {
                throw DefineCOMException(ex, $"Fundamental request failed. {ex.Message}. See logs for details.");
            }
        }

        private IDataContainer ProcessResponse(IDataSet dataSet)
        {
            // The count includes one header row.
            var rowCnt = GetRowCount(dataSet);

            var data = Create2DArray(dataSet.Records, rowCnt);
            IList<IErrorCell> errList = new List<IErrorCell>();
            // Errors are resolved against the finished array before any sheet write, so their
            // positions refer to that array.
            ProcessErrors(data, dataSet.Errors, errList);

            if (_cell != null)
            {
                PopulateSheet(data, rowCnt, errList, _cell);
            }
            return new DataContainer("local", data, errList.ToArray());
        }

        /// <summary>
        /// Column count and header titles come from the first record's Fields, preferring "title"
        /// over "name". Each JArray in each record's Data fills one row, starting at row 1, so
        /// rowCnt from GetRowCount must cover all of them.
        /// </summary>
        private static object[,] Create2DArray(IList<IDataSetRecord> records, int rowCnt)
        {
            if (records.Count > 0)
            {
                var record = records[0];
                var data = new object[rowCnt, record.Fields.Count];
                
                // Create header row - use named elements
                for (var i = 0; i < record.Fields.Count; i++)
                {
                    var item = record.Fields[i];
                    data[0, i] = item.SelectToken("title")?.ToString() ?? item.SelectToken("name")?.ToString();
                }

                var rowIdx = 1;
                // Add value row(s)
                foreach (var rec in records)
                {
                    foreach (JArray t in rec.Data)
                    {
                        for (var i = 0; i < t.Count; i++)
                        {
                            var item = t[i];
                            // Null items are skipped and leave the cell null.
                            if (item != null)
                            {
                                DataServices.PopulateDataCell(data, rowIdx, i, item);
                            }
                        }
                        rowIdx++;
                    }
                }
                return data;
            }
            // With no records, an empty 0x0 array is returned.
            return new object[0,0];
        }
        
        private void PopulateSheet(object[,] data, int rowCnt, IList<IErrorCell> errors, Excel.Range firstCell)
        {
            // The lambda defers building the message until debug logging is enabled.
            logger.Debug(() => $"Populating sheet: {firstCell.Worksheet.Name}[{GetCell(firstCell)}] with {rowCnt} rows of data");
            Excel.Application xl = firstCell.Application;
            // The mode is saved so that the finally block can restore it and turn screen updating
            // back on even if the write throws.
            var currentCalcMode = xl.Calculation;
            try
            {
                xl.Calculation = Excel.XlCalculation.xlCalculationManual;
                xl.ScreenUpdating = false;
                // The whole array is written in a single Value2 assignment rather than cell by
                // cell.
                firstCell.Resize[rowCnt, data.GetLength(1)].Value2 = data;
                foreach (var err in errors)
                {
                    // The error's row is shifted down by one relative to firstCell, past the
                    // header row.
                    DataServices.PopulateCellComment(firstCell.Offset[err.row + 1, err.column], $"{err.message} Item: {err.item}", "#N/A");
                }
            }
            finally
            {
                xl.Calculation = currentCalcMode;
                xl.ScreenUpdating = true;
            }
        }

        private string GetCell(Range cell)
        {
            // Relative A1 address without $ signs, e.g. "B3".
            return cell.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
        }

        private int GetRowCount(IDataSet data)
        {
            // The data arrays of all responses are counted; when none is present this yields 0 rows.
            var responseData = data.Raw.SelectTokens("responses[*].data").OfType<JArray>().ToList();
            // Example: two responses with 3 and 2 data rows give 3 + 2 + 1 = 6 rows; with no data
            // arrays the result is 0, with no header row.
            return responseData.Count > 0 ? responseData.Sum(a => a.Count) + 1 : 0;
        }

        /// <summary>
        /// Non-object entries, and entries for which FromDataGridJObject returns null, are skipped.
        /// </summary>
        private void ProcessErrors(object[,] data, JToken errors, IList<IErrorCell> errList)
        {
            if (errors != null)
            {
                foreach (var error in errors)
                {
                    if (error is JObject errObj)
                    {
                        IErrorCell cell = ErrorCell.FromDataGridJObject(data, errObj);
                        if (cell != null)
                        {
                            errList.Add(cell);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Logs the message and returns the exception for the caller to throw.
        /// </summary>
        private COMException DefineCOMException(string err)
        {
            logger.Error(err);
            return new COMException(err);
        }
        private COMException DefineCOMException(Exception ex, string err)
        {
            logger.Error(ex, err);
            return new COMException(err, ex);
        }
    }
}
