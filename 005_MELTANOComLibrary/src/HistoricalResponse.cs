/*
 * Turns historical data-set responses into 2-D object grids in three layouts and writes them into
 * an Excel range, then keeps that range updated as streaming rows arrive. The three layouts are a
 * single summary table, a grid blended by timestamp, and a grid that places responses side by
 * side. The public Summarize, Blend and Merge methods first collect errors, throwing on failed
 * responses. They take the field list from the first record that has one, build and sort keyed bar
 * dictionaries, and store the resulting DataContainer in _container, which PopulateWorksheet and
 * the streaming methods later read. For streaming, InsertRange must run first to write the grid
 * and map headings to columns; afterwards each call adds a row at one end and drops one at the
 * other. Meanwhile BufferUpdate collects the latest values by heading, and a one-second timer
 * flushes them into the active row under the shared lock.
 */
using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Stream;
using Microsoft.Office.Interop.Excel;
using NLog;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using TimeZoneConverter;

namespace MELTANO.ComLibrary
{
    /// <summary>
    /// Keeps state across calls: the field list, collected errors, instruments seen, the last built
    /// container and, once streaming starts, the grid size, column map and pending updates.
    /// </summary>
    internal class HistoricalResponse : IHistoricalResponse
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly RequestMode _requestMode;
        private readonly DisplayMode _displayMode;
        /// <summary>
        /// Errors gathered from every processed data set; the batch methods append to it, the
        /// stream methods clear it first, and PopulateWorksheet lists those with row -1 in a cell
        /// comment.
        /// </summary>
        private readonly IList<IErrorCell> _errors = new List<IErrorCell>();
        /// <summary>
        /// Instruments in the order their records were processed; blend and merge use this order
        /// for their column blocks, and merge pairs the n-th entry with the n-th bar set.
        /// Duplicates are not filtered here.
        /// </summary>
        private readonly IList<string> _validInstruments = new List<string>();
        /// <summary>
        /// Serialises InsertRange, BufferUpdate and the timer flush; the timer callback runs on a
        /// thread-pool thread and all three touch _mergedUpdate and the sheet.
        /// </summary>
        private readonly object _lockObj = new();

        /// <summary>
        /// Latest streamed value per column heading since the last flush; a later BufferUpdate
        /// overwrites an earlier value for the same heading, so only the newest value reaches the
        /// sheet.
        /// </summary>
        private readonly IDictionary<string, object> _mergedUpdate = new Dictionary<string, object>();

        /// <summary>
        /// Row count of the grid written by the first InsertRange; zero means the streaming grid
        /// has not been written yet, and later inserts keep the sheet at this many rows.
        /// </summary>
        private int _streamRowCnt = 0;
        private int _streamColCnt = 0;
        /// <summary>
        /// First non-empty field list seen (see AssignFields); its entries supply the headings, and
        /// its first heading decides whether the grid carries an Instrument column.
        /// </summary>
        private JArray? _fields = null;
        private IDataContainer? _container = null;
        /// <summary>
        /// Heading text to column offset, built once by DefineColumns; UpdateRange relies on it, so
        /// InsertRange must have written the grid before buffered updates are flushed.
        /// </summary>
        private IDictionary<string, int>? _columns = null;
        private System.Timers.Timer? _updateTimer;
        /// <summary>
        /// Anchor cell set by LaunchUpdateTimer; timer-driven updates locate the active row
        /// relative to it.
        /// </summary>
        private Range? _cell = null;

        public HistoricalResponse(RequestMode requestMode, DisplayMode displayMode)
        {
            _requestMode = requestMode;
            _displayMode = displayMode;
        }

        #region IHistoricalResponse_SummarizeData

        /// <summary>
        /// Builds a single-table grid from one response: it throws if the response failed, records
        /// its errors, keys every line by position, then sorts and lays the lines out.
        /// </summary>
        public IDataContainer SummarizeData(IDataSetResponse dataSet, IDictionary<string, string> localTz)
        {
            ProcessErrors(dataSet);
            var bars = MergeItem(dataSet.Data);
            return PrepareSummaryData(bars, localTz);
        }

        /// <summary>
        /// item identifies the series for the time-zone lookup when the grid has no Instrument
        /// column. A null bar dictionary gives an empty grid that still carries the errors. The
        /// result is also kept in _container for the worksheet methods.
        /// </summary>
        private IDataContainer PrepareSummaryData(IDictionary<int, JArray>? bars, IDictionary<string, string>? localTz, string? item = null)
        {
            object[,] result;
            if (bars == null)
            {
                result = new object[,] { };
            }
            else
            {
                // MergeItem gives the first line the highest key, so the default descending order
                // keeps lines in received order and ascending reverses it. An unknown Sort value
                // is logged and thrown as a COMException.
                bars = _displayMode.Sort?.ToLower() switch
                {
                    "a" or "asc" => new SortedDictionary<int, JArray>(bars),
                    "d" or "desc" or null => new SortedDictionary<int, JArray>(bars, Comparer<int>.Create((x, y) => y.CompareTo(x))),
                    _ => throw DefineCOMException($"Error: Invalid SORT identifer '{_displayMode.Sort}'.")
                };
                result = Create2DSummaryArray(bars, localTz, item);
            }

            _container = new DataContainer(_requestMode.Timezone, result, _errors.ToArray());
            return _container;
        }

        private object[,] Create2DSummaryArray(IDictionary<int, JArray> bars, IDictionary<string, string>? localTz, string? item = null)
        {
            // One heading row plus one row per bar and one column per field; each heading prefers
            // the field's title and falls back to its name.
            object[,] result = new object[bars.Count + 1, _fields!.Count];
            for (int idx = 0; idx < _fields!.Count; idx++)
            {
                JToken token = _fields[idx];
                result[0, idx] = token.SelectToken("title")?.ToString() ?? token.SelectToken("name")?.ToString()!;
            }

            // When the first heading is Instrument, each line carries its own instrument in column
            // 0; otherwise the caller's item identifies the series.
            var isNotUniverse = result[0, 0].ToString() != "Instrument";
            int row = 1;
            foreach (var bar in bars)
            {
                var line = bar.Value;
                // Empty lines are skipped without advancing row, so the rows they would have used
                // stay null at the bottom of the grid.
                if (line.Count > 0)
                {
                    TimeZoneInfo? tzi = null;
                    var instrument = isNotUniverse ? item : line[0].ToString();
                    // Lines whose instrument has an entry in localTz pass that zone to
                    // PopulateDataCell; all others pass null.
                    if (instrument != null && localTz?.TryGetValue(instrument!, out string? tzName) == true)
                    {
                        tzi = TZConvert.GetTimeZoneInfo(tzName);
                    }
                    for (int col = 0; col < line.Count; col++)
                    {
                        JToken bodyToken = line[col];
                        if (bodyToken != null)
                        {
                            DataServices.PopulateDataCell(result, row, col, bodyToken, _requestMode.Timezone, tzi);
                        }
                    }
                    row++;
                }
            }

            return result;
        }
        #endregion

        #region IHistoricalResponse_BlendData

        /// <summary>
        /// Combines several responses into one grid with one row per timestamp and a block of
        /// columns per instrument. All responses are checked first, so a failed one throws before
        /// any blending; maxCount limits the rows kept after sorting.
        /// </summary>
        public IDataContainer BlendData(IDataSetResponse[] dataSet, IDictionary<string, string>? localTz, int? maxCount, string? item = null)
        {
            ProcessErrors(dataSet);

            // Converted timestamp mapped to the bar of each identifier at that time; it is shared
            // by all data sets, so equal times from different instruments land in one row.
            IDictionary<DateTime, IDictionary<string, JArray>> bars = new Dictionary<DateTime, IDictionary<string, JArray>>();

            foreach (var data in dataSet)
            {
                BlendItem(data.Data, bars, localTz, item);
            }

            return PrepareBlendedData(bars, maxCount);
        }

        private IDataContainer PrepareBlendedData(IDictionary<DateTime, IDictionary<string, JArray>> bars, int? maxCount)
        {
            object[,] result;
            if (bars.Count == 0)
            {
                result = new object[,] { };
            }
            else
            {
                bars = _displayMode.Sort?.ToLower() switch
                {
                    "a" or "asc" => new SortedDictionary<DateTime, IDictionary<string, JArray>>(bars),
                    "d" or "desc" or null => new SortedDictionary<DateTime, IDictionary<string, JArray>>(bars, Comparer<DateTime>.Create((x, y) => y.CompareTo(x))),
                    _ => throw DefineCOMException($"Error: Invalid SORT identifer '{_displayMode.Sort}'.")
                };
                // Trimming runs after sorting, so maxCount keeps the newest bars under descending
                // order and the oldest under ascending order.
                IDictionary<DateTime, IDictionary<string, JArray>> trimedBars = TrimBars(bars, maxCount);
                result = Create2DBlendedArray(trimedBars);
            }

            _container = new DataContainer(_requestMode.Timezone, result, _errors.ToArray());
            return _container;
        }

        private IDictionary<DateTime, IDictionary<string, JArray>> TrimBars(IDictionary<DateTime, IDictionary<string, JArray>> bars, int? maxCount)
        {
            // A null maxCount, or one at least as large as the bar count, returns the dictionary
            // unchanged; otherwise the first maxCount entries are copied, e.g. 500 bars with
            // maxCount 100 keep 100.
            if (maxCount == null || bars.Count <= maxCount)
                return bars;

            return bars.Take((int)maxCount).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        private void BlendItem(IDataSet data, IDictionary<DateTime, IDictionary<string, JArray>> bars, IDictionary<string, string>? localTz, string? item)
        {
            foreach (var record in data.Records)
            {
                if (record.Universe.Instrument != null)
                {
                    _validInstruments.Add(record.Universe.Instrument);
                }

                AssignFields(record.Fields);

                TimeZoneInfo? tzi = null;
                // Records without an Instrument are keyed by the caller's item, which is how
                // single-series stream data is blended.
                var identifier = record.Universe.Instrument ?? item;
                if (localTz?.TryGetValue(identifier!, out string? tzName) == true)
                {
                    tzi = TZConvert.GetTimeZoneInfo(tzName);
                }

                // Index of the timestamp within each bar: 1 when the bar starts with the
                // instrument, 0 otherwise.
                int count = record.Universe.Instrument != null ? 1 : 0;
                foreach (JArray bar in record.Data)
                {
                    // Bars need a timestamp plus at least one more value; shorter ones are
                    // dropped.
                    if (bar.Count > 1)
                    {
                        DateTime time;
                        JToken value = bar[count];
                        switch (value.Type)
                        {
                            case JTokenType.String:
                                // String timestamps are parsed with the invariant culture, keeping
                                // their Kind; unparsable strings, and tokens that are neither
                                // strings nor dates, drop the bar.
                                if (!DateTime.TryParse(value.Value<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
                                {
                                    continue;
                                }

                                time = DataServices.ConvertToDateTime(dt, _requestMode.Timezone, tzi);
                                break;
                            case JTokenType.Date:
                                time = DataServices.ConvertToDateTime((DateTime)value, _requestMode.Timezone, tzi);
                                break;
                            default:
                                continue;
                        }
                        // Dictionary.Add throws if the same identifier already has a bar at this
                        // converted time.
                        if (bars.TryGetValue(time, out var barValue))
                        {
                            barValue.Add(identifier!, bar);
                        }
                        else
                        {
                            bars.Add(time, new Dictionary<string, JArray> { [identifier!] = bar });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Column 0 holds timestamps, then each valid instrument gets one column per field after
        /// the skipped ones. Example: with fields Instrument, Date, Open, Close and three
        /// instruments, two fields are skipped, so each block has two columns. That gives 1 + 3 × 2
        /// = 7 columns and, for four timestamps, 4 + 2 = 6 rows.
        /// </summary>
        private object[,] Create2DBlendedArray(IDictionary<DateTime, IDictionary<string, JArray>> bars)
        {
            var isNotUniverse = (_fields![0].SelectToken("title")?.ToString() ?? _fields![0].SelectToken("name")?.ToString()) != "Instrument";
            // With an Instrument column, both it and the timestamp are left out of the value
            // fields and an extra heading row holds instrument names; without it, only the
            // timestamp is skipped.
            var skipFieldsCount = isNotUniverse ? 1 : 2;

            object[,] result = new object[bars.Count + skipFieldsCount, (_validInstruments.Count * (_fields.Count - skipFieldsCount)) + 1];

            int col = 1;
            for (int idx = 0; idx < _validInstruments.Count; idx++)
            {
                var instrument = _validInstruments[idx];
                // Each value column gets the instrument name above its field heading when the grid
                // has an Instrument column.
                foreach (JToken token in _fields.Skip(skipFieldsCount))
                {
                    var r = 0;
                    if (!isNotUniverse)
                    {
                        result[r++, col] = instrument;
                    }
                    result[r, col++] = token.SelectToken("title")?.ToString() ?? token.SelectToken("name")?.ToString()!;
                }
            }

            var row = 0;
            if (!isNotUniverse)
            {
                // Blank corner cell above the Timestamp heading keeps column 0 aligned with the
                // two heading rows.
                result[row++, 0] = "";
            }
            result[row, 0] = "Timestamp";
            var barRow = skipFieldsCount;
            foreach (var bar in bars)
            {
                result[barRow, 0] = bar.Key;
                col = 1;
                var line = bar.Value;
                if (line.Count > 0)
                {
                    foreach (var instrument in _validInstruments)
                    {
                        JArray? bodyToken;
                        // An instrument with no bar at this time still advances col by its block
                        // width, leaving its cells null so later instruments stay in their own
                        // columns.
                        if (line.TryGetValue(instrument, out bodyToken))
                        {
                            // Bars are skipped by the same count as the headings, so for example
                            // Instrument, Date, Open, Close yields only Open and Close, matching
                            // the field columns.
                            foreach (JToken body in bodyToken.Skip(skipFieldsCount))
                            {
                                DataServices.PopulateDataCell(result, barRow, col++, body, _requestMode.Timezone, null);
                            }
                        }
                        else
                        {
                            col += _fields.Count - skipFieldsCount;
                        }
                    }
                    barRow++;
                }
            }

            return result;
        }
        #endregion

        #region IHistoricalResponse_MergeData

        /// <summary>
        /// Places each response side by side, each with its own Timestamp column, and sizes the
        /// grid by the longest response; all responses are checked before any data is merged.
        /// </summary>
        public IDataContainer MergeData(IDataSetResponse[] dataSet, IDictionary<string, string>? localTz)
        {
            ProcessErrors(dataSet);

            IList<IDictionary<int, JArray>?> barSet = new List<IDictionary<int, JArray>?>();
            int maxRows = 0;
            foreach (var data in dataSet)
            {
                int rows = ExtractMergedData(data.Data, barSet);
                maxRows = maxRows < rows ? rows : maxRows;
            }

            return PrepareMergedData(barSet, maxRows, localTz);
        }

        /// <summary>
        /// Keys the data set's lines, sorts them by the Sort mode and appends them to barSet,
        /// returning their row count; a data set without records adds nothing and returns 0.
        /// </summary>
        private int ExtractMergedData(IDataSet data, IList<IDictionary<int, JArray>?> barSet)
        {
            IDictionary<int, JArray>? bars = MergeItem(data);
            if (bars != null)
            {
                bars = _displayMode.Sort?.ToLower() switch
                {
                    "a" or "asc" => new SortedDictionary<int, JArray>(bars),
                    "d" or "desc" or null => new SortedDictionary<int, JArray>(bars, Comparer<int>.Create((x, y) => y.CompareTo(x))),
                    _ => throw DefineCOMException($"Error: Invalid SORT identifer '{_displayMode.Sort}'.")
                };
                barSet.Add(bars);
            }

            return bars != null ? bars.Count : 0;
        }

        /// <summary>
        /// An empty barSet, which happens when no data set had records, gives an empty grid.
        /// </summary>
        private IDataContainer PrepareMergedData(IList<IDictionary<int, JArray>?> barSet, int maxRows, IDictionary<string, string>? localTz)
        {
            object[,] result;
            if (barSet.Count == 0)
            {
                result = new object[,] { };
            }
            else
            {
                result = Create2DMergedArray(barSet, maxRows, localTz);
            }

            _container = new DataContainer(_requestMode.Timezone, result, _errors.ToArray());
            return _container;
        }

        /// <summary>
        /// Returns null when there are no records. Keys start at the record count minus one and
        /// fall by one for every line across all records, so one record of three lines gives keys
        /// 0, -1 and -2, and the first line always has the highest key.
        /// </summary>
        private IDictionary<int, JArray>? MergeItem(IDataSet data)
        {
            IList<IDataSetRecord> records = data.Records;
            Dictionary<int, JArray>? result = records.Count() > 0 ? new Dictionary<int, JArray>() : null;
            int idx = records.Count() - 1;
            foreach (var record in records)
            {
                if (record.Universe.Instrument != null)
                {
                    _validInstruments.Add(record.Universe.Instrument);
                }

                // The field list is taken only from the first record that has one.
                AssignFields(record.Fields);

                foreach (JArray line in record.Data)
                {
                    result![idx--] = line;
                }
            }
            return result;
        }

        /// <summary>
        /// Each bar set gets a block of one Timestamp column plus one column per remaining field.
        /// Example: with fields Instrument, Date, Open, Close, two fields are skipped, so each
        /// block is 4 − 2 + 1 = 3 columns. Two instruments then give 6 columns and, with at most 50
        /// rows, 52 rows. Shorter instruments leave their lower rows null.
        /// </summary>
        private object[,] Create2DMergedArray(IList<IDictionary<int, JArray>?> barSet, int maxRows, IDictionary<string, string>? localTz)
        {
            // isUniverse is true when the first heading is not Instrument; then only one field is
            // skipped and no instrument heading row is written.
            var isUniverse = (_fields![0].SelectToken("title")?.ToString() ?? _fields![0].SelectToken("name")?.ToString()) != "Instrument";
            var skipFieldsCount = isUniverse ? 1 : 2;

            object[,] result = new object[maxRows + skipFieldsCount, ((_fields.Count - skipFieldsCount + 1) * barSet.Count)];
            int idx = 0;
            // The n-th instrument is paired with the n-th bar set, so the two lists must line up
            // one to one.
            for (int barIdx = 0; barIdx < _validInstruments.Count; barIdx++)
            {
                string instrument = _validInstruments[barIdx];
                IDictionary<int, JArray> bars = barSet[barIdx]!;
                int col = idx;
                var row = 0;
                if (!isUniverse)
                {
                    result[row++, col] = instrument;
                }
                // The Timestamp heading goes in the block's first column, and field headings
                // follow from col + 1 onward.
                result[row, col] = "Timestamp";
                foreach (JToken field in _fields.Skip(skipFieldsCount))
                {
                    row = 0;
                    if (!isUniverse)
                    {
                        result[row++, col + 1] = instrument;
                    }
                    result[row, col+1] = field.SelectToken("title")?.ToString() ?? field.SelectToken("name")?.ToString()!;
                    col++;
                }

                TimeZoneInfo? tzi = null;
                // The instrument's own time zone, if localTz lists it, is used for every cell of
                // its block.
                if (localTz?.TryGetValue(instrument, out string? tzName) == true)
                {
                    tzi = TZConvert.GetTimeZoneInfo(tzName);
                }
                var barRow = skipFieldsCount;
                foreach (var bar in bars)
                {
                    var line = bar.Value;
                    col = idx;
                    // Skipping one fewer than the heading skip drops only a leading instrument
                    // value and keeps the timestamp, which lands in the block's Timestamp column.
                    foreach (JToken bodyToken in line.Skip(skipFieldsCount - 1))
                    {
                        if (bodyToken != null)
                        {
                            DataServices.PopulateDataCell(result, barRow, col, bodyToken, _requestMode.Timezone, tzi);
                        }
                        col++;
                    }
                    barRow++;
                }

                // Moves to the next block by the same width used to size the grid.
                idx += (_fields.Count - skipFieldsCount + 1);
            }

            return result;
        }

        /// <summary>
        /// Only the first non-empty list is kept; later ones are ignored until a stream method
        /// resets _fields to null.
        /// </summary>
        private void AssignFields(JArray? fields)
        {
            if (_fields == null && fields?.Count > 0)
            {
                _fields = fields;
            }
        }
        #endregion

        /// <summary>
        /// Each JObject in Errors that ErrorCell converts is appended to _errors; other entries and
        /// null conversions are skipped.
        /// </summary>
        private void ProcessErrors(IDataSet data)
        {
            JToken? errors = data.Errors;
            if (errors != null)
            {
                foreach (var item in errors)
                {
                    if (item is JObject error)
                    {
                        IErrorCell? cell = ErrorCell.FromHistoricalJObject(error);
                        if (cell != null)
                        {
                            _errors.Add(cell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Anything other than an IsSuccess of true throws a logged COMException that includes the
        /// HTTP status.
        /// </summary>
        private void ProcessErrors(IDataSetResponse data)
        {
            if (data.IsSuccess == true)
            {
                ProcessErrors(data.Data);
                return;
            }

            throw DefineCOMException($"Historical request failed. {data.HttpStatus}");
        }

        /// <summary>
        /// Stops at the first failed response; errors from earlier responses remain in _errors.
        /// </summary>
        private void ProcessErrors(IDataSetResponse[] data)
        {
            foreach (var dataset in data)
            {
               ProcessErrors(dataset);
            }
        }

        #region IHistoricalResponse_Stream_Methods
        /// <summary>
        /// Stream form of SummarizeData for a single update; it resets the field list and errors so
        /// each update is laid out on its own, and item keys the time-zone lookup.
        /// </summary>
        public IDataContainer SummarizeStream(string item, IDataSet data, IDictionary<string, string>? localTz)
        {
            _fields = null;
            _errors.Clear();
            ProcessErrors(data);
            
            var bars = MergeItem(data);
            return PrepareSummaryData(bars, localTz, item);
        }

        /// <summary>
        /// Stream form of MergeData for a single data set, with the same reset of fields and errors
        /// before processing.
        /// </summary>
        public IDataContainer MergeStream(string _, IDataSet data, IDictionary<string, string>? localTz)
        {
            _fields = null;
            _errors.Clear();
            ProcessErrors(data);

            List<IDictionary<int, JArray>?> barSet = new();
            int maxRows = ExtractMergedData(data, barSet);
            return PrepareMergedData(barSet, maxRows, localTz);
        }

        /// <summary>
        /// Stream form of BlendData; item keys the bars and the time-zone lookup when records carry
        /// no instrument.
        /// </summary>
        public IDataContainer BlendStream(string item, IDataSet data, IDictionary<string, string>? localTz, int? maxCount)
        {
            _fields = null;
            _errors.Clear();
            ProcessErrors(data);

            IDictionary<DateTime, IDictionary<string, JArray>> bars = new Dictionary<DateTime, IDictionary<string, JArray>>();

            BlendItem(data, bars, localTz, item);
           
            return PrepareBlendedData(bars, maxCount);
        }

        /// <summary>
        /// Writes _container's grid at cell with calculation set to manual and screen updating off.
        /// The previous calculation mode is restored even on failure, while screen updating is set
        /// back on rather than restored.
        /// </summary>
        public void PopulateWorksheet(Range cell)
        {
            bool populatedData = false;
            Application objApp = cell.Application;
            XlCalculation objectCalculation = objApp.Calculation;
            try
            {
                objApp.Calculation = XlCalculation.xlCalculationManual;
                objApp.ScreenUpdating = false;

                if (_container?.Data is object[,] data)
                {
                    int numRows = data.GetLength(0);
                    int numCols = data.GetLength(1);
                    logger.Debug(() => $"Populating sheet: {cell.Worksheet.Name}[{DataServices.GetCell(cell)}] with {numRows} rows of data");
                    // An empty grid writes nothing, but any errors are still placed in a comment
                    // below.
                    if (numRows > 0 && numCols > 0)
                    {
                        populatedData = true;
                        // notice that we are using the Value2 form which bypasses any custom type marshalling
                        cell.Resize[numRows, numCols].Value2 = data;

                        // Only the second grid row is checked for a Timestamp heading; each match
                        // gets the request's time zone appended in brackets.
                        if (numRows > 1 &&  _container.TimeZone != null)
                        {
                            for (int col = 0; col < numCols; col++)
                            {
                                if (data[1, col] is string header && header == "Timestamp")
                                {
                                    cell.Offset[1, col].Value = $"Timestamp ({_container.TimeZone})";
                                }
                            }
                        }

                        // AssignNull returns an empty string for the empty or unset mode, so cells
                        // are rewritten only in na mode; an invalid mode throws here. Row 0 is
                        // never touched.
                        if (!string.IsNullOrEmpty(AssignNull().ToString()))
                        {
                            for (int row = 1; row < numRows; row++)
                            {
                                for (int col = 0; col < numCols; col++)
                                {
                                    if (data[row, col] == null)
                                    {
                                        cell.Offset[row, col].Value = AssignNull();
                                    }
                                }
                            }
                        }
                    }
                }

                if (_errors.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var error in _errors)
                    {
                        // Only errors with row -1 are listed; the last argument is "Error" only
                        // when no data was written.
                        if (error.row == -1)
                        {
                            sb.AppendLine($"• {error.message} Item: {error.item}");
                        }
                    }
                    DataServices.PopulateCellComment(cell.Offset[0, 0], sb.ToString(), populatedData ? null : "Error");
                }
            }
            finally
            {
                objApp.Calculation = objectCalculation;
                objApp.ScreenUpdating = true;
            }
        }

        /// <summary>
        /// Logs the message and returns the exception for the caller to throw, so call sites read
        /// throw DefineCOMException(...).
        /// </summary>
        private static COMException DefineCOMException(string err)
        {
            logger.Error(err);
            return new COMException(err);
        }

        private COMException DefineCOMException(Exception ex, string err)
        {
            logger.Error(ex, err);
            return new COMException(err, ex);
        }

        /// <summary>
        /// The first call writes the whole grid and maps headings to columns. Each later call adds
        /// the new update as a row at the streaming end and removes the row at the other end, so
        /// the grid keeps its original height.
        /// </summary>
        public void InsertRange(Range cell)
        {
            lock (_lockObj)
            {
                Application? objApp = null;
                MessageFilter.Register();
                try
                {
                    // Pending buffered values are flushed into the current active row before rows
                    // move, so they are not written into a shifted row.
                    ApplyBufferedUpdates();

                    objApp = ((Workbook)cell.Worksheet.Parent).Parent as Application;
                    if (_container?.Data is object[,] bars)
                    {
                        // if streaming has not been activated
                        if (_streamRowCnt == 0)
                        {
                            // record streaming data dimensions
                            _streamRowCnt = bars.GetLength(0);
                            _streamColCnt = bars.GetLength(1);
                            PopulateWorksheet(cell);
                            DefineColumns(bars);
                        }
                        else
                        {
                            // Example for a descending blend grid of 10 rows: the offsets are (2,
                            // 10), so a row is inserted at offset 2 and the old bottom row, pushed
                            // to offset 10, is deleted. Ascending gives (10, 2): the row goes in
                            // just below the grid, row 2 is deleted and everything shifts up one.
                            var (firstOffsetPos, secondOffsetPos) = GetRowOffsetsInGrid();
                            // When the insert point is at or past the grid end, the later delete
                            // above it moves the new row up by one, so all later offsets subtract
                            // one.
                            var activeCellDataOffset = firstOffsetPos >= _streamRowCnt ? 1 : 0;

                            // insert new row to first streaming location to accommodate incoming update
                            objApp.ScreenUpdating = false;
                            Range firstStreamCell = cell.Offset[firstOffsetPos, 0];
                            Range firstStreamLast = firstStreamCell.Offset[0, _streamColCnt - 1];
                            Range firstStreamRange = firstStreamCell.Worksheet.Range[firstStreamCell, firstStreamLast];
                            firstStreamRange.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);

                            // remove any previous updates from the second streaming location
                            Range secondStreamCell = cell.Offset[secondOffsetPos, 0];
                            Range secondStreamLast = secondStreamCell.Offset[0, _streamColCnt - 1];
                            Range secondStreamRange = secondStreamCell.Worksheet.Range[secondStreamCell, secondStreamLast];
                            // Formatting of the row being deleted is captured before the delete
                            // and reapplied to the new row, so the grid keeps its look.
                            RangeSnapshot snapshot = new(secondStreamRange);
                            secondStreamRange.Delete(XlDeleteShiftDirection.xlShiftUp);

                            // restore cells with bold, italic, underline, font, interior & border formatting
                            firstStreamCell = cell.Offset[firstOffsetPos - activeCellDataOffset, 0];
                            firstStreamLast = firstStreamCell.Offset[0, _streamColCnt - 1];
                            Range secondStreamTarget = firstStreamCell.Worksheet.Range[firstStreamCell, firstStreamLast];
                            snapshot.Restore(secondStreamTarget);

                            // push data into worksheet range
                            var activeCell = cell.Offset[firstOffsetPos - activeCellDataOffset, 0];
                            // Columns whose heading is absent from the update stay blank in the
                            // new row.
                            UpdateRange(bars, activeCell);
                        }
                    }
                }
                catch (COMException e) when (e.HResult == HRESULT_OBJECT_REQUIRED || e.HResult == HRESULT_EXCEL_BUSY || e.HResult == HRESULT_EXCEL_RANGE_STYLE_ERROR || e.HResult == HRESULT_RPC_E_SERVERCALL_RETRYLATER)
                {
                    // Excel-busy and the other listed transient COM failures are only logged and
                    // the insert is dropped; any other error is noted on the anchor cell and
                    // rethrown as a COMException.
                    logger.Error(e, "Failed to insert bar within worksheet");
                }
                catch (Exception e)
                {
                    DataServices.PopulateCellComment(cell.Offset[0, 0], $"Failed to insert within sheet. Internal error: {e.Message}", "Error");
                    throw DefineCOMException(e, $"Failed to insert within sheet. {e.Message}");
                }
                finally
                {
                    if (objApp != null)
                    {
                        objApp.ScreenUpdating = true;
                    }
                    MessageFilter.Revoke();
                }
            }
        }

        /// <summary>
        /// Maps each heading in the header row to its column; when a heading repeats, as Timestamp
        /// does across merged blocks, the last column wins.
        /// </summary>
        private void DefineColumns(object[,] data)
        {
            _columns = new Dictionary<string, int>();

            var dataOffset = GetHeaderOffsetInGrid();
            var cols = data.GetLength(1);
            for (int idx = 0; idx < cols; idx++)
            {
                _columns[data[dataOffset, idx].ToString()] = idx;
            }
        }

        /// <summary>
        /// Blend and merge grids are read with field headings in row 1; any other grid format uses
        /// row 0.
        /// </summary>
        private int GetHeaderOffsetInGrid()
        {
            return _requestMode.Gridformat?.ToLower() switch
            {
                "blend" or "merge" => 1,
                _ => 0
            };
        }

        /// <summary>
        /// Returns the offset where the new row is inserted and the offset of the row removed:
        /// descending adds at the top below the headings and drops the bottom row, while ascending
        /// adds at the bottom and drops the first data row.
        /// </summary>
        private (int, int) GetRowOffsetsInGrid()
        {
            return _displayMode.Sort?.ToLower() switch
            {
                "a" or "asc" => _requestMode.Gridformat?.ToLower() switch
                {
                    "blend" or "merge" => (_streamRowCnt, 2),
                    _ => (_streamRowCnt, 1),
                },
                _ => _requestMode.Gridformat?.ToLower() switch
                {
                    "blend" or "merge" => (2, _streamRowCnt),
                    _ => (1, _streamRowCnt),
                }
            };
        }

        /// <summary>
        /// Copies the first data row of the latest container into _mergedUpdate, keyed by heading;
        /// blank headings are skipped, and grids without a data row are ignored.
        /// </summary>
        public void BufferUpdate()
        {
            if (_container == null)
            {
                return;
            }
            lock (_lockObj)
            {
                if (_container.Data is object[,] array2D && array2D.GetLength(0) > 1)
                {
                    var cols = array2D.GetLength(1);
                    for (int colIndex = 0; colIndex < cols; colIndex++)
                    {
                        var key = array2D[0, colIndex]?.ToString() ?? string.Empty;
                        var val = array2D[1, colIndex];
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            _mergedUpdate[key] = val;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Timer-side entry point: finds the active row from the anchor saved by LaunchUpdateTimer,
        /// using the same offsets as InsertRange.
        /// </summary>
        private void UpdateRange(object[,] array2d)
        {
            try
            {
                var (firstOffsetPos, _) = GetRowOffsetsInGrid();
                var activeCellDataOffset = firstOffsetPos >= _streamRowCnt ? 1 : 0;
                var targetActiveCell = _cell!.Offset[firstOffsetPos - activeCellDataOffset, 0];
                UpdateRange(array2d, targetActiveCell);
            }
            catch (COMException e) when (e.HResult == HRESULT_OBJECT_REQUIRED || e.HResult == HRESULT_EXCEL_BUSY || e.HResult == HRESULT_EXCEL_RANGE_STYLE_ERROR || e.HResult == HRESULT_RPC_E_SERVERCALL_RETRYLATER)
            {
                // excel busy just skip
            }
            catch (Exception e)
            {
                DataServices.PopulateCellComment(_cell!.Offset[0, 0], $"Internal error: {e.Message}", "Error");
                throw DefineCOMException(e, $"Error updating sheet. {e.Message}");
            }
        }

        /// <summary>
        /// Writes only two-row grids, meaning headings plus one row of values. Each value goes to
        /// the column DefineColumns recorded for its heading; unknown headings are skipped, and
        /// nulls become the Null display value.
        /// </summary>
        private void UpdateRange(object[,] array2d, Range activeCell)
        {
            var lengthRows = array2d.GetLength(0);
            var lengthCols = array2d.GetLength(1);

            if (lengthRows == 2)
            {
                for (int column = 0; column < lengthCols; column++)
                {
                    var key = array2d[0, column];
                    var val = array2d[1, column];
                    if (_columns!.TryGetValue(key.ToString(), out var offsetColumn))
                    {
                        activeCell.Offset[0, offsetColumn].Value = val == null ? AssignNull() : val;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the Null display mode to a cell value: na gives #N/A, empty or unset gives an empty
        /// string, and anything else throws a logged COMException.
        /// </summary>
        private object AssignNull()
        {
            return _displayMode.Null?.ToLower() switch
            {
                "na" => "#N/A",
                "empty" or null => "",
                _ => throw DefineCOMException($"Error: Invalid NULL identifer '{_displayMode.Null}'.")
            };
        }
        #endregion

        #region IHistoricalResponse_StreamTimer_Methods
        /// <summary>
        /// These four codes are the COM failures that the catch filters treat as a busy Excel,
        /// skipping the update instead of raising an error.
        /// </summary>
        private const int HRESULT_OBJECT_REQUIRED = unchecked((int)0x800A01A8);

        private const int HRESULT_EXCEL_BUSY = unchecked((int)0x800AC472);

        private const int HRESULT_EXCEL_RANGE_STYLE_ERROR = unchecked((int)0x800A03EC);

        // Condition which occurs if a call is made from a non-UI thread to Excel while Excel is busy
        // For example if there is a dialog box open in Excel
        private const int HRESULT_RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);


        /// <summary>
        /// Starts a repeating one-second timer that flushes buffered updates and notifies handler;
        /// a null stream or cell starts nothing. System.Timers.Timer raises Elapsed on a
        /// thread-pool thread, so the handler takes the lock.
        /// </summary>
        public void LaunchUpdateTimer(Range cell, IStream stream, MPWorksheetHandler handler)
        {
            if (stream == null || cell == null)
            {
                return;
            }

            _cell = cell;
            _worksheetCb = handler;
            _updateTimer = new System.Timers.Timer();
            _updateTimer.Elapsed += HandleUpdateTimer;
            _updateTimer.Interval = 1000;
            _updateTimer.Start();
        }

        private void HandleUpdateTimer(object source, ElapsedEventArgs e)
        {
            // The count is read before the flush clears the buffer, so the handler receives the
            // number of headings that were just written.
            var dimension = _mergedUpdate.Count;
            lock (_lockObj)
            {
                ApplyBufferedUpdates();
            }

            // push notification to worksheet
            if (dimension > 0)
            {
                try
                {
                    // The handler is called only when values were buffered; busy-Excel failures
                    // from it are ignored.
                    _worksheetCb?.Invoke(dimension);
                }
                catch (COMException ex) when (ex.HResult == HRESULT_OBJECT_REQUIRED || ex.HResult == HRESULT_EXCEL_BUSY || ex.HResult == HRESULT_EXCEL_RANGE_STYLE_ERROR || ex.HResult == HRESULT_RPC_E_SERVERCALL_RETRYLATER)
                {
                    // excel busy just skip
                }
            }
        }

        /// <summary>
        /// Callers hold _lockObj. Buffered headings and values become a two-row grid so the same
        /// UpdateRange path as InsertRange writes them, and the buffer is then cleared.
        /// </summary>
        private void ApplyBufferedUpdates()
        {
            if (_mergedUpdate.Count > 0)
            {
                List<string> keys = _mergedUpdate.Keys.ToList();
                object[,] array2d = new object[2, keys.Count];
                for (int ij = 0; ij < keys.Count; ij++)
                {
                    array2d[0, ij] = keys[ij];
                    array2d[1, ij] = _mergedUpdate[keys[ij]];
                }
                UpdateRange(array2d);
            }
            _mergedUpdate.Clear();
        }
        #endregion

        #region IHistoricalResponse_Dispose
        private bool disposedValue;
        /// <summary>
        /// Callback stored by LaunchUpdateTimer and invoked by the timer with the number of flushed
        /// values.
        /// </summary>
        private MPWorksheetHandler? _worksheetCb;

        /// <summary>
        /// Only the timer is stopped and released; disposedValue makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _updateTimer?.Stop();
                    _updateTimer?.Dispose();
                    _updateTimer = null;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
