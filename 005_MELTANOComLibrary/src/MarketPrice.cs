using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using MELTANO.Data.Content.Pricing;

namespace MELTANO.ComLibrary
{
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;

    /// <summary>
    /// Market price stream instrument
    /// </summary>
    /// <remarks>
    /// Collection of quotes or trading prices for a particular asset such as shares, currency pairs and indices.
    /// </remarks>
    [ComVisible(true)]
    [Guid("C62F5F77-0E0B-4EF4-A26E-9A5E9A5B03AB")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IMarketPriceEvents))]
    public class MarketPrice : IMarketPrice
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // HRESULTS are returned by Excel when it is busy (ie in a modal state)
        private const int HRESULT_OBJECT_REQUIRED = unchecked((int)0x800A01A8);
        private const int HRESULT_EXCEL_BUSY = unchecked((int)0x800AC472);
        private const int HRESULT_EXCEL_RANGE_STYLE_ERROR = unchecked((int)0x800A03EC); // The range operation cannot be performed because the current selection would cause a merged cell to span the range.
        private const int HRESULT_RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);

        // Holds the definition used to get the data.
        private readonly IPricingDefinition _definition;
        private string[]? _instruments;
        private int _duplicateCnt = 0;

        // Object of RealTimePricingStream use to subscribe for data.
        private IPricingStream? _stream;
        private Range? _cell;
        private Timer? _updateTimer;
        private IDictionary<string, JObject>? _latestUpdates;
        private readonly object _lockObj = new object();

        public delegate void MPCompleteHandler();
        public delegate void MPDataHandler(string item, object data);
        public delegate void MPMsgHandler(string msg);
        public delegate void MPStatusHandler(string item, string statusCode, string statusText);
        public delegate void MPWorksheetHandler(int itemCnt);

        public event MPDataHandler? RefreshCb;
        public event MPDataHandler? UpdateCb;
        public event MPStatusHandler? StatusCb;
        public event MPMsgHandler? ErrorCb;
        public event MPWorksheetHandler? WorksheetUpdateCb;
        public event MPCompleteHandler? CompleteCb;
        public event MPMsgHandler? CloseCb;

        /// <summary>
        /// Creates instance of <see cref="MarketPrice" /> provider of market prices.
        /// </summary>
        public MarketPrice()
        {
            _definition = Pricing.Definition();
        }

        /// <summary>
        /// Determine if stream is active.
        /// </summary>
        public bool IsStreamActive => _stream?.OpenState == MELTANO.Data.Delivery.Stream.Stream.State.Opened;

        #region Public Methods

        /// <summary>
        /// Display starting point for retrieved data.
        /// Can be used to corelate data with worksheet.
        /// </summary>
        /// <param name="cell">Cell from where data display starts.</param>
        /// <returns>Current instance of <see cref="IMarketPrice"/>.</returns>
        public IMarketPrice DisplayCell(Range cell)
        {
            // AV-60488 Use Application array indexer to prevents first index from being interpreted as height.
            _cell = (cell)?.Cells[1, 1];
            return this;
        }

        /// <summary>
        /// Retrieve market prices data.
        /// </summary>
        /// <param name="instruments">List of instruments, can be string, comma separated list or arrays of strings.</param>
        /// <param name="fields">RT fields to return for requested instruments, can be string or array of strings.</param>
        /// <param name="service">Market data service that could be used to retrieve data.</param>
        /// <returns>Market data reponse for quote snapshot for requested instruments and fields.</returns>
        public IDataContainer GetData(object instruments, object fields, string? service = default)
        {
            ProcessParameters(instruments, fields, service);
            // Streaming(false) gives a one-off snapshot request rather than a live subscription,
            // so the cache holds a single reply per instrument.
            var stream = _definition.GetStream().Streaming(false);
            // A disconnected session is reported as a COM error before opening, instead of
            // returning a table that would hold nothing but gaps.
            if (stream.Session.LastEventCode == Data.Core.Session.EventCode.StreamDisconnected)
            {
                throw DefineCOMException($"Unable to retrieve market data. {stream.Session.LastEventMessage}");
            }

            stream.Open();
            var prices = stream.GetCacheSnapshot();
            IDataContainer data = CreateDataContainer(prices, _definition.Properties.View);

            if (_cell is not null)
            {
                UpdateRange(data);
            }

            return data;
        }

        /// <summary>
        /// Open market price streaming session.
        /// </summary>
        /// <param name="instruments">List of instruments, can be string, comma separated list or arrays of strings.</param>
        /// <param name="fields">RT fields to return for requested instruments, can be string or array of strings.</param>
        /// <param name="service">Market data service that could be used to retrieve data.</param>
        public void OpenStream(object instruments, object fields, string? service = default)
        {
            // A second call while the stream is open is ignored, including any new instruments,
            // fields or service passed to it.
            if (!IsStreamActive)
            {
                ProcessParameters(instruments, fields, service);
                _stream = _definition.GetStream();
                if (_stream.Session.LastEventCode == Data.Core.Session.EventCode.StreamDisconnected)
                {
                    throw DefineCOMException($"Unable to retrieve market data. {_stream.Session.LastEventMessage}");
                }

                if (_cell is not null)
                {
                    // The buffer is keyed by the distinct, non-blank instruments; BufferUpdate
                    // relies on this dictionary being set whenever a display cell exists.
                    _latestUpdates = _instruments!
                        .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                        .Distinct()
                        .ToDictionary(symbol => symbol, symbol => new JObject());
                }

                _stream.OnRefresh((item, msg, s) =>
                    {
                        ProcessRefresh(item, msg);
                    })
                    .OnUpdate((item, msg, s) =>
                    {
                        ProcessUpdate(item, msg);
                    })
                    .OnStatus((item, msg, s) =>
                    {
                        ProcessStatus(item, msg);
                    })
                    .OnComplete((s) =>
                    {
                        ProcessComplete();
                    })
                    .OpenAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Close opened market price stream.
        /// </summary>
        public void CloseStream()
        {
            // The timer is stopped and released after closing so no buffered write is started once
            // the stream has ended.
            _stream?.Close();
            _updateTimer?.Stop();
            _updateTimer?.Dispose();
            _updateTimer = null;
            CloseCb?.Invoke("Stream closed");
        }
        #endregion

        #region Private/Internal Methods
        /// <summary>
        /// Validate and process request parameters.
        /// </summary>
        /// <param name="instruments">List of instruments, can be string, comma separated list or arrays of strings.</param>
        /// <param name="fields">RT fields to return for requested instruments, can be string or array of strings.</param>
        /// <param name="service">The specific service to use for the request.</param>
        private void ProcessParameters(object instruments, object fields, string? service)
        {
            // The count is reset before parsing so a failed or different request never reports
            // duplicates from a previous call.
            _duplicateCnt = 0;

            if (!ProcessInstrumentsParam(instruments))
            {
                throw DefineCOMException($"Invalid instruments specification. Must be string or array of strings. Found type: {instruments?.GetType() ?? (object)"<null>"}");
            }

            if (!ProcessFieldsParam(fields))
            {
                throw DefineCOMException($"Invalid fields specification. Must be string or array of strings. Found type: {fields?.GetType() ?? (object)"<null>"}");
            }

            if (service is not null)
            {
                _definition.Service(service);
            }
        }

        private bool ProcessInstrumentsParam(object instruments)
        {
            bool status = true;
            if (instruments is string st)
            {
                // A single string may list several instruments separated by commas or semicolons;
                // blanks and empty entries are removed, so "A, ,B;A" gives A and B with one
                // duplicate.
                string[] symbols = System.Text.RegularExpressions.Regex
                    .Split(st, "[,;]")
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
                _instruments = symbols.Distinct().ToArray();
                // The duplicate count is the number of entries removed by Distinct and is later
                // shown as a note on the display cell.
                _duplicateCnt = symbols.Length - _instruments.Length;
                _definition.Universe(_instruments);
            }
            else if (instruments is string[] paramInstruments)
            {
                _instruments = paramInstruments.Distinct().ToArray();
                _duplicateCnt = paramInstruments.Length - _instruments.Length;
                _definition.Universe(_instruments);
            }
            else if (instruments is Array arr1)
            {
                // Arrays passed from a macro may be multi-dimensional object arrays; flattening
                // and dropping nulls lets empty cells of a selected range be ignored.
                object[] array = arr1.OfType<object>().ToArray();
                array = array.Where(item => item is not null).ToArray();
                // An array with no usable strings is rejected here, whereas the fields check
                // accepts an empty array.
                if (array.Length > 0 && array.All(item => item is string))
                {
                    string[] symbols = array.Cast<string>().ToArray();
                    _instruments = symbols.Distinct().ToArray();
                    _duplicateCnt = symbols.Length - _instruments.Length;
                    _definition.Universe(_instruments);
                }
                else
                {
                    throw DefineCOMException($"Invalid instruments specification. Must be string or array of strings");
                }
            }
            else
            {
                status = false;
            }

            return status;
        }

        private bool ProcessFieldsParam(object fields)
        {
            bool status = true;
            if (fields is string st)
            {
                string[] fieldsItem = System.Text.RegularExpressions.Regex
                    .Split(st, "[,;]")
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
                _definition.Fields(fieldsItem);
            }
            else if (fields is string[] paramFields)
            {
                _definition.Fields(paramFields);
            }
            else if (fields is Array arr)
            {
                object[] array = arr.OfType<object>().ToArray();
                array = array.Where(item => item is not null).ToArray();
                if (array.All(item => item is string))
                {
                    string[] fieldsItem = array.Cast<string>().ToArray();
                    _definition.Fields(fieldsItem);
                }
                else
                {
                    throw DefineCOMException($"Invalid fields specification. Must be a string or an array of strings");
                }
            }
            else
            {
                status = false;
            }

            return status;
        }

        /// <summary>
        /// Create <see cref="IDataContainer"/> that contains data retrieve from Market Price API
        /// that will be used for writing data in to Microsoft Excell
        /// </summary>
        /// <param name="prices">Instrumnets response data.</param>
        /// <param name="fields">RD field names.</param>
        /// <returns>Formated content container, IDataContainer, with data for Excel.</returns>
        private IDataContainer CreateDataContainer(IDictionary<string, IPriceData> prices, string[] fields)
        {
            // One extra row holds the headers and one extra column holds instrument names, so 3
            // instruments and 4 fields give a 4 by 5 array.
            object[,] data = new object[prices.Count + 1, fields.Length + 1];

            List<IErrorCell> errors = new List<IErrorCell>();

            // Headers
            data[0, 0] = "Instrument";
            for (int i = 0; i < fields.Length; i++)
            {
                data[0, i + 1] = fields[i];
            }

            int index = 1;

            // Rows follow the request order; an instrument missing from the snapshot gets no row,
            // which leaves trailing rows of the array empty.
            foreach (var instrument in _instruments!)
            {
                if (prices.TryGetValue(instrument, out IPriceData? instrumentResponse))
                {
                    if (instrumentResponse.IsSuccess == true)
                    {
                        if (instrumentResponse.Fields() is JObject jsonData)
                        {
                            foreach (var value in jsonData!)
                            {
                                // Only fields that were requested are written; any other keys in
                                // the reply are ignored.
                                int field_idx = Array.IndexOf(fields, value.Key);
                                if (field_idx >= 0)
                                {
                                    DataServices.PopulateDataCell(data, index, field_idx + 1, value.Value);
                                }
                            }
                        }
                    }
                    else
                    {
                        errors.Add(ErrorCell.FromMarketDataObject(instrumentResponse, index));
                    }

                    // The row index advances for both successful and failed instruments, so error
                    // notes point at the same row as the instrument name.
                    data[index++, 0] = instrumentResponse.ItemName;
                }
            }

            // Process duplicate instruments from input request
            // NOTE: no row/column specified. Geneerated output feeds in up-left corner (0, 0)
            if (_duplicateCnt > 0)
            {
                // Row and column 0 place this note on the display cell itself.
                errors.Add(new ErrorCell(null, 0, 0, $"Found {_duplicateCnt} duplicate items in request. Ignoring."));
            }

            return new DataContainer("local", data, errors.ToArray());
        }

        /// <summary>
        /// Update worksheet with retrieved market price data. 
        /// </summary>
        /// <param name="container">Update worksheet with retrieved market price data. </param>
        private void UpdateRange(IDataContainer container)
        {
            if (container.Data is object[,] data)
            {
                Application xlApp = _cell!.Application;
                // The calculation mode is saved so the finally block can restore the caller's
                // setting even when writing fails.
                XlCalculation calculation = xlApp.Calculation;

                try
                {
                    // Turn off calculations to improve performance when populating the sheet.
                    xlApp.Calculation = XlCalculation.xlCalculationManual;
                    xlApp.ScreenUpdating = false;

                    // Update all data in one batch
                    int numRows = data.GetLength(0);
                    int numCols = data.GetLength(1);

                    logger.Debug(() => $"Populating sheet: {_cell!.Worksheet.Name}[{DataServices.GetCell(_cell)}] with {numRows} rows of data");

                    // The whole array is written in one COM call, which is far cheaper than
                    // writing cell by cell.
                    _cell.Resize[numRows, numCols].Value2 = data;

                    // Populate empty results with "#N/A"
                    for (int r = 0; r < numRows; r++)
                    {
                        for (int c = 0; c < numCols; c++)
                        {
                            // Empty cells are then filled one at a time with "#N/A" so gaps read
                            // as missing data rather than blank.
                            if (string.IsNullOrEmpty(data[r, c]?.ToString()))
                            {
                                _cell.Offset[r, c].Value = "#N/A";
                            }
                        }
                    }

                    // Add comments as needed
                    if (container.Errors is IList<IErrorCell> cellErrors)
                    {
                        foreach (IErrorCell error in cellErrors)
                        {
                            Range cell = _cell.Offset[error.row, error.column];
                            string errMsg = $"{error.message}{(error.item is not null ? " Item: " + error.item : "")}";
                            DataServices.PopulateCellComment(cell, errMsg);
                        }
                    }
                }
                catch (COMException ex) when (ex.HResult == HRESULT_OBJECT_REQUIRED || ex.HResult == HRESULT_EXCEL_BUSY)
                {
                    // HRESULT_OBJECT_REQUIRED - Do not know what object but if it means setting data to sheet there is nothing we can do.
                    // HRESULT_EXCEL_BUSY - This error is returned when something failed while excel is busy.
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and rethrown as a COM error so macros can catch
                    // it.
                    throw DefineCOMException(ex, $"Error updating sheet: {ex.Message}");
                }
                finally
                {
                    // force Excel to Calculate all cells at once after everything has been set
                    // NOTE: Executed during exceptions as well
                    xlApp!.Calculation = calculation;
                    xlApp!.ScreenUpdating = true;
                }
            }
        }

        private void UpdateHeader(string[] fields)
        {
            int col = 0;
            // Column 0 carries the instrument names, so field headers start at column 1, matching
            // the offsets used in UpdateRange.
            _cell!.Offset[0, col++].Value = "Instrument";
            foreach (string field in fields)
            {
                _cell!.Offset[0, col++].Value = field;
            }
        }

        private void BufferUpdate(string item, JObject fields)
        {
            lock (_lockObj)
            {
                // Only instruments that were keys when the stream opened are buffered; an update
                // for any other item name is dropped here.
                if (_latestUpdates!.TryGetValue(item, out JObject buffer))
                {
                    // Later values for a field overwrite earlier ones, and null values never clear
                    // a buffered value, so one write per second carries the newest non-null value
                    // of every field that changed in that second.
                    buffer.Merge(fields, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Ignore
                    });
                }
            }
        }

        private void HandleUpdateTimer(object source, ElapsedEventArgs e)
        {
            int updateCnt = 0;
            // The lock is held while the buffered values are written to the sheet, so stream
            // updates arriving in that time wait in BufferUpdate rather than being lost or merged
            // into a buffer that is being cleared.
            lock (_lockObj)
            {
                foreach (var item in _latestUpdates!)
                {
                    if (item.Value.Count > 0)
                    {
                        updateCnt++;
                        UpdateRange(item.Key, item.Value);
                        // Clearing the buffer after writing makes Count zero, so an instrument
                        // with no new ticks is skipped on the next tick of the timer instead of
                        // being rewritten.
                        item.Value.RemoveAll();
                    }
                }
            }

            if (updateCnt > 0)
            {
                try
                {
                    WorksheetUpdateCb?.Invoke(updateCnt);
                }
                catch (COMException ex) when (ex.HResult == HRESULT_OBJECT_REQUIRED || ex.HResult == HRESULT_EXCEL_BUSY || ex.HResult == HRESULT_EXCEL_RANGE_STYLE_ERROR || ex.HResult == HRESULT_RPC_E_SERVERCALL_RETRYLATER)
                {
                }
            }
        }

        private void UpdateRange(string item, JObject fields)
        {
            // The sheet row is the instrument's position in the de-duplicated list plus one for
            // the header, so instrument index 2 lands three rows below the display cell.
            int row = Array.IndexOf(_instruments!, item);
            if (row >= 0)
            {
                try
                {
                    _cell!.Offset[row + 1, 0].Value = item;
                    
                    foreach (var field in fields)
                    {
                        int col = Array.IndexOf(_definition.Properties.View, field.Key);
                        if (col >= 0)
                        {
                            PopulateCell(field.Value, _cell!.Offset[row + 1, col + 1]);
                        }
                    }

                    // Every field column of this row is checked afterwards, so a field that never
                    // arrived shows "#N/A" rather than an empty cell.
                    for (int col = 0; col < _definition.Properties.View.Count(); col++)
                    {
                        // if the cell is empty, it needs to be hydrated with #N/A
                        // this is because screen updates are disabled during the update
                        // and the cell will not be recalced until enabled again
                        if (string.IsNullOrEmpty(_cell!.Offset[row + 1, col + 1].Value?.ToString()))
                        {
                            _cell!.Offset[row + 1, col + 1].Value = "#N/A";
                        }
                    }
                }
                catch (COMException ex) when (ex.HResult == HRESULT_OBJECT_REQUIRED || ex.HResult == HRESULT_EXCEL_BUSY)
                {
                    // HRESULT_OBJECT_REQUIRED - Do not know what object but if it means setting data to sheet there is nothing we can do.
                    // HRESULT_EXCEL_BUSY - This error is returned when something failed while excel is busy.
                }
                catch (Exception ex)
                {
                    throw DefineCOMException(ex, $"Error updating sheet: {ex.Message}");
                }
            }
        }

        private void PopulateCell(JToken? value, Range cell)
        {
            try
            {
                switch (value?.Type)
                {
                    case JTokenType.Integer:
                        cell.Value = DataServices.ConvertToValue((JValue)value);
                        break;
                    case JTokenType.Float:
                        cell.Value = value.ToObject<double>();
                        break;
                    case JTokenType.Boolean:
                        cell.Value = value.ToObject<bool>();
                        break;
                    case JTokenType.String: //ISO8601
                        string? strValue = value.ToString();
                        // Strings matching the ISO 8601 pattern are written as dates so Excel
                        // treats them as date values rather than text.
                        if (Regex.IsMatch(strValue, DataServices.Iso8601Pattern))
                        {
                            cell.Value = DataServices.ConvertToDateTime(strValue);
                        }
                        else
                        {
                            cell.Value = string.IsNullOrEmpty(strValue) ? "#N/A" : strValue;
                        }

                        break;
                    case JTokenType.Date:
                        cell.Value = (DateTime)value;
                        break;
                    default:
                        cell.Value = "#N/A";
                        break;
                }
            }
            catch (Exception ex)
            {
                throw DefineCOMException(ex, $"Error populating cell {cell.Worksheet.Name}[{DataServices.GetCell(cell)}] with value: {value}");
            }
        }

        /// <summary>
        /// Create new exception and logs error message.
        /// </summary>
        /// <param name="err">Error message</param>
        /// <returns>COMException instance.</returns>
        private COMException DefineCOMException(string err)
        {
            logger.Error(err);
            return new COMException(err);
        }

        /// <summary>
        /// Create new exception, populate original exception and logs error message.
        /// </summary>
        /// <param name="ex">Originiation exception.</param>
        /// <param name="err">Error message</param>
        /// <returns>COMException instance.</returns>
        private COMException DefineCOMException(Exception ex, string err)
        {
            logger.Error(ex, err);
            return new COMException(err);
        }

        private void ProcessRefresh(string item, JObject msg)
        {
            if (_cell is not null)
            {
                // The header is rewritten on every refresh message so it matches the current field
                // list.
                UpdateHeader(_definition.Properties.View);
            }

            if (msg.SelectToken("Fields") is JObject fields)
            {
                IMarketDataTuple[] tuples = GetTuples(fields);

                if (_cell is not null)
                {
                    UpdateRange(item, fields);
                }

                // Macros receive field name and value pairs whether or not a display cell is set.
                RefreshCb?.Invoke(item, tuples);
            }
        }

        private void ProcessUpdate(string item, JObject msg)
        {
            if (msg.SelectToken("Fields") is JObject fields)
            {
                IMarketDataTuple[] tuples = GetTuples(fields);

                if (_cell is not null)
                {
                    // Updates are buffered instead of written directly, so worksheet writes happen
                    // on the timer and not on every tick.
                    BufferUpdate(item, fields);
                }

                UpdateCb?.Invoke(item, tuples);
            }
        }

        private IMarketDataTuple[] GetTuples(JObject fields)
        {
            IMarketDataTuple[] tuples = new MarketDataTuple[fields.Count];
            int i = 0;
            foreach (var field in fields)
            {
                tuples[i++] = new MarketDataTuple(field);
            }
            return tuples;
        }

        private void ProcessStatus(string item, JObject msg)
        {
            if (msg.SelectToken("State") is JObject state)
            {
                string? code = state["Code"]?.ToString();
                string? text = state["Text"]?.ToString();

                if (_cell is not null)
                {
                    // Status for an unknown item is still raised to macros but writes nothing to
                    // the sheet.
                    int row = Array.IndexOf(_instruments!, item);
                    try
                    {
                        if (row >= 0)
                        {
                            _cell!.Offset[row + 1, 0].Value = item;
                            
                            // The status text and code are attached as a note on the instrument
                            // cell so the reason for missing values stays visible.
                            DataServices.PopulateCellComment(_cell!.Offset[row + 1, 0], $"{text}\nCode: {code}");

                            for (int col = 0; col < _definition.Properties.View.Count(); col++)
                            {
                                // if the cell is empty, it needs to be hydrated with #N/A
                                // this is because screen updates are disabled during the update
                                // and the cell will not be recalced until enabled again
                                if (string.IsNullOrEmpty(_cell!.Offset[row + 1, col + 1].Value?.ToString()))
                                {
                                    _cell!.Offset[row + 1, col + 1].Value = "#N/A";
                                }
                            }
                        }
                    }
                    catch (COMException ex)
                    {
                        logger.Error(ex, $"Failed to execute cell update for the status event: {msg}");
                    }
                }
                
                StatusCb?.Invoke(item, code, text);
            }
        }

        private void ProcessComplete()
        {
            // Duplicates are reported only once the stream completes, as a note on the display
            // cell and through ErrorCb.
            if (_duplicateCnt > 0)
            {
                string warn = $"Found {_duplicateCnt} duplicate items in request. Ignoring.";
                // add comment to cell
                if (_cell is not null)
                {
                    try
                    {
                        DataServices.PopulateCellComment(_cell, warn);
                    }
                    catch (COMException ex)
                    {
                        logger.Error(ex, "Failed to execute.");
                    }
                }

                ErrorCb?.Invoke(warn);
            }

            CompleteCb?.Invoke();

            if (_cell is not null)
            {
                // The timer is started only after the initial refresh pass has completed, so
                // buffered updates are written no earlier than about a second after completion,
                // and only when a display cell was set.
                _updateTimer = new Timer();
                _updateTimer.Elapsed += HandleUpdateTimer;
                // The interval is in milliseconds, so buffered updates reach the sheet at most
                // once per second per instrument.
                _updateTimer.Interval = 1000;
                _updateTimer.Start();
            }
        }

        #endregion
    }
}
