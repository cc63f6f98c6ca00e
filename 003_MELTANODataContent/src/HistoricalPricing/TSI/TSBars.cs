/*
 * Keeps the state of one time-series stream: the header layout from the historical response plus
 * user-requested fields, the partial bar being built, a full-bar copy, and an optional blending
 * table. Init must run first. It fills the headers, builds both bars from the first history row,
 * reads the timestamp label, and derives the last streaming date and delayed-data offset. After
 * that, the Publish methods change the partial bar and send JSON through the stream callback.
 * SummarizePartialBar hands out a copy when a bar closes, and UpdateFullBar snapshots the partial
 * bar again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using static MELTANO.Data.Content.HistoricalPricing.Summaries;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal sealed class TSBars : ITSBars
    {
        private const string DateTimeField = "DATE_TIME";
        /// <summary>
        /// Maps each historical header name to its header token. After Init, DATE_TIME is always
        /// present, possibly with a null token.
        /// </summary>
        private readonly Dictionary<string, JToken> _historicalHeader = new Dictionary<string, JToken>();
        private TSTable _partialBar, _fullBar;
        private ITSTable _blendingTable;
        private readonly bool _isInterday;
        private TimestampLabel _timeStampLabel;
        /// <summary>
        /// _streamingDateBeforeSummarization holds the value that SummarizePartialBar replaces, so
        /// UndoSummarizedRecordTimestamp can restore it.
        /// </summary>
        private DateTime _lastStreamingDate, _streamingDateBeforeSummarization;
        private double _delayedDataTimestampOffset;
        private bool _isQosDelayed { get; set; }
        private JArray _headers = new JArray();
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public TSBars(bool isInterday)
        {
            _isInterday = isInterday;
        }

        public void Init(JToken historicalData, ITSTable blendingTable, Interval interval, string[] userDefinitionFields = null)
        {
            // Null-valued fields are removed from the blending table before its timestamp is read
            // or it is used for filtering.
            _blendingTable = blendingTable?.FilterNullValues();
            _historicalHeader.Clear();

            // AddUpdatedHeaderFrom works from the _headers array set here, so the order of these
            // two calls matters. A repeated header name throws, because Dictionary.Add rejects
            // duplicate keys.
            AddHistoricalHeaderFrom(historicalData);
            AddUpdatedHeaderFrom(userDefinitionFields);

            if (!_historicalHeader.ContainsKey(DateTimeField))
                _historicalHeader.Add(DateTimeField, null);

            // Must run after the header setup: the bar is built against _updatedHeaders. It must
            // also run before SetLastStreamingDate, which reads _fullBar. If the history has no
            // data row, _fullBar stays null and the current UTC time is used instead.
            UpdateMostRecentBarFrom(historicalData);
            // The label must be known before SetLastStreamingDate, which checks for endPeriod.
            SetTimeStampLableFrom(historicalData);
            SetLastStreamingDate(historicalData, interval);
        }

        /// <summary>
        /// Starts from the earlier of the full-bar and blending timestamps, each replaced by the
        /// current UTC time when missing. For delayed data with endPeriod labels it goes back one
        /// interval, e.g. 5 minutes for PT5M. Intervals outside the minute list give 0, so there is
        /// no shift.
        /// </summary>
        private void SetLastStreamingDate(JToken historicalData, Interval interval)
        {
            DateTime historicalRoundedDate = _fullBar != null ? _fullBar.Timestamp : DateTime.UtcNow;
            DateTime blendingDate = _blendingTable != null ? _blendingTable.Timestamp : DateTime.UtcNow;
            DateTime earliestDate = historicalRoundedDate < blendingDate ? historicalRoundedDate : blendingDate;
            
            bool isTimestampLabelEndPeriod = TimestampLabel == TimestampLabel.endPeriod;
            // The non-short-circuit & makes IsQosDelayed run even when the label check is false,
            // so _isQosDelayed is always refreshed from the current history.
            _lastStreamingDate = IsQosDelayed(historicalData) & isTimestampLabelEndPeriod ? earliestDate.AddMinutes(-GetMinutesFrom(interval)) : earliestDate;

            if (_isQosDelayed)
            {
                // Only the day of month is compared. On a different day the offset is 15 minutes
                // in milliseconds (900000); otherwise it is the milliseconds elapsed since the
                // last streaming date. SummarizePartialBar treats 900000 as the cue to recompute
                // the offset.
                _delayedDataTimestampOffset = _lastStreamingDate.Day != DateTime.UtcNow.Day ? 15 * 60 * 1000 : (DateTime.UtcNow - _lastStreamingDate).TotalMilliseconds;
            }
        }

        private bool IsQosDelayed(JToken historicalData)
        {
            // Reads qos.timeliness of the first history entry case-insensitively. Any value
            // containing "delayed" counts; a missing entry counts as not delayed.
            var qosTimeliness = (string)historicalData?.SelectToken("[0].qos.timeliness")?.ToString().ToLower();
            _isQosDelayed = qosTimeliness != null && qosTimeliness.Contains("delayed");
            return _isQosDelayed;
        }

        /// <summary>
        /// Only intraday minute intervals have a length here; daily and longer intervals map to 0.
        /// </summary>
        private int GetMinutesFrom(Interval interval)
        {
            int value;
            switch (interval)
            {
                case Interval.PT1M: value = 1; break;
                case Interval.PT5M: value = 5; break;
                case Interval.PT10M: value = 10; break;
                case Interval.PT30M: value = 30; break;
                case Interval.PT60M: value = 60; break;
                case Interval.PT1H: value = 60; break;
                default: value = 0; break;
            }
            return value;
        }

        /// <summary>
        /// Does nothing when the first entry has no headers array. Header tokens without a name
        /// value stay in _headers but are not added to the lookup.
        /// </summary>
        private void AddHistoricalHeaderFrom(JToken historicalData)
        {
            var token = historicalData.SelectToken("[0].headers") as JArray;
            if (token == null) return;

            _headers = token;
            foreach (JToken jToken in token)
            {
                var fieldName = jToken["name"] as JValue;
                if (fieldName != null)
                {
                    _historicalHeader.Add(fieldName.ToString(), jToken);
                }
            }
        }

        /// <summary>
        /// Builds _updatedHeaders as a copy of the historical headers, then appends a name-only
        /// header for each user field not already among them. Entries may hold comma-separated
        /// lists: "OPEN, HIGH" yields OPEN and HIGH. Blank names are skipped, and Except drops
        /// repeats.
        /// </summary>
        private void AddUpdatedHeaderFrom(string[] userDefinitionFields)
        {

            if (_headers == null || !_headers.HasValues)
            {
                return;
            }

            if (userDefinitionFields == null || userDefinitionFields.Length == 0)
            {
                _updatedHeaders = _headers.DeepClone() as JArray;
                return;
            }

            var userFields = userDefinitionFields
                .SelectMany(f => f.Split(new[] { ',' }))
                .Select(f => f.Trim())
                .Where(f => !string.IsNullOrEmpty(f));

            var validFields = _headers
                .Select(h => h?["name"]?.ToString())
                .Where(n => !string.IsNullOrEmpty(n));

            var missingFields = userFields.Except(validFields);

            _updatedHeaders = _headers.DeepClone() as JArray;

            foreach (var field in missingFields)
            {
                var jObject = new JObject
                {
                    ["name"] = field
                };
                _updatedHeaders.Add(jObject);
            }
        }

        private JArray _updatedHeaders { get; set; }


        /// <summary>
        /// The key field is DATE for interday streams and DATE_TIME otherwise. Both bars start from
        /// the first data row; the full bar is a separate TSTable built from the partial one.
        /// </summary>
        private void UpdateMostRecentBarFrom(JToken historicalData)
        {
            var data = historicalData.SelectToken("[0].data[0]") as JArray;
            if (data != null)
            {
                var key = _isInterday ? "DATE" : DateTimeField;
                _partialBar = new TSTable(data, _updatedHeaders, key);
                _fullBar = new TSTable(_partialBar);
            }
        }

        /// <summary>
        /// Only the exact text startPeriod selects the start label; any other present value means
        /// endPeriod. Without the property, interday defaults to endPeriod and intraday to
        /// startPeriod.
        /// </summary>
        private void SetTimeStampLableFrom(JToken historicalData)
        {
            var timeStampLable = historicalData.SelectToken("[0].summaryTimestampLabel") as JValue;
            if (timeStampLable != null)
                _timeStampLabel = timeStampLable.ToString() == "startPeriod" ? TimestampLabel.startPeriod : TimestampLabel.endPeriod;
            else
                _timeStampLabel = _isInterday ? TimestampLabel.endPeriod : TimestampLabel.startPeriod;
        }

        public TimestampLabel TimestampLabel { get { return _timeStampLabel; } }
        public DateTime LastStreamingDate { get { return _lastStreamingDate; } }
        public DateTime PartialBarTimestamp { get { return _partialBar.Timestamp; } }
        /// <summary>
        /// Falls back to the last streaming date when no blending table was supplied.
        /// </summary>
        public DateTime BlendingTimestamp { get { return _blendingTable != null ? _blendingTable.Timestamp : _lastStreamingDate; } }
        public ITSTable FullBar { get { return _fullBar; } }
        public double DelayedDataTimestampOffset { get { return _delayedDataTimestampOffset; } }
        /// <summary>
        /// Checks historical header names only, so user-added fields return false, while DATE_TIME
        /// returns true after Init.
        /// </summary>
        public bool FieldExists(string field)
        {
            return field != null && _historicalHeader.ContainsKey(field);
        }

        public void FilterBlendedValues(ITSRecord record)
        {
            _blendingTable?.Filter(record);
        }
        public void FilterBlendedValues(ITSTable table)
        {
            _blendingTable?.Filter(table);
        }

        public void UpdateFullBar()
        {
            _fullBar = new TSTable(_partialBar);
        }

        /// <summary>
        /// Moves the last streaming date to the summarized bar time, saving the old value for
        /// UndoSummarizedRecordTimestamp, and returns a copy of the partial bar. For delayed data
        /// still carrying the 15-minute default offset, the offset is recomputed from the new date.
        /// </summary>
        public ITSTable SummarizePartialBar(DateTime datetime, IDerivationRules derivatives = null)
        {
            _streamingDateBeforeSummarization = _lastStreamingDate;
            _lastStreamingDate = datetime;
            if (_isQosDelayed && _delayedDataTimestampOffset == 15 * 60 * 1000)
            {
                _delayedDataTimestampOffset = (DateTime.UtcNow - _lastStreamingDate).TotalMilliseconds;
            }
			var bar = new TSTable(_partialBar);

            if (derivatives == null)
                return bar;

            // For fields whose rules include a DerivationSumRule, the copy takes the full bar's
            // value instead of the partial bar's. When the full bar is older than the partial bar,
            // an integer value is first set to 0; other value types pass through unchanged.
            // _fullBar must be set whenever derivatives are passed.
            foreach (var field in _partialBar.Table.Select(x => x.Key))
            {
                IList<IDerivationRule> rules;
                if (derivatives.TryGetRules(_isInterday, field, out rules))
                {
                    foreach (var rule in rules)
                    {
                        JValue value;                        
                        if (rule is DerivationSumRule && _fullBar.TryGetField(field, out value))
                        {
                            if(_fullBar.Timestamp < _partialBar.Timestamp)
                            {
                                if(value.Type == JTokenType.Integer){ 
                                    value.Value = 0;
                                }
                            }
                            bar.Table[field] = new JValue(value);
                            break;
                        }
                    }
                }
            }

            return bar;
        }

        public void UndoSummarizedRecordTimestamp()
        {
            _lastStreamingDate = _streamingDateBeforeSummarization;
        }

        /// <summary>
        /// Insert publishes the whole partial bar after the change, while the update overloads
        /// publish only the incoming record or table.
        /// </summary>
        public void PublishInsert(ITSRecord record, IStreamCallback cb, bool interday)
        {
            _partialBar.Insert(record);
            var json = GenerateJsonData(_partialBar, interday);
            cb.InsertCb(new DataSet(HistoricalPricing.GetDataConfig(), json));
            if (logger.IsEnabled(LogLevel.Trace))
                logger.Trace("TSI Insert based on msg: {0}\n{1}", record.MsgSeqNum, json);
        }

        public void PublishInsert(ITSTable table, IStreamCallback cb, bool interday)
        {
            _partialBar.Insert(table);
            var json = GenerateJsonData(_partialBar, interday);
            cb.InsertCb(new DataSet(HistoricalPricing.GetDataConfig(), json));
            if (logger.IsEnabled(LogLevel.Trace))
                logger.Trace("TSI Insert based on msg: {0}\n{1}", table.MsgSeqNum, json);
        }

        /// <summary>
        /// The interday flag is not used here; the record's field values are sent in header order.
        /// </summary>
        public void PublishUpdate(ITSRecord record, IStreamCallback cb, bool interday)
        {
            _partialBar.Update(record);
            var json = GenerateJsonData(record);
            cb.UpdateCb(new DataSet(HistoricalPricing.GetDataConfig(), json));
            if (logger.IsEnabled(LogLevel.Trace))
                logger.Trace("TSI Update based on msg: {0}\n{1}", record.MsgSeqNum, record);
        }

        public void PublishUpdate(ITSTable table, IStreamCallback cb, bool interday)
        {
            _partialBar.Update(table);
            var json = GenerateJsonData(table, interday);
            cb.UpdateCb(new DataSet(HistoricalPricing.GetDataConfig(), json));
            if (logger.IsEnabled(LogLevel.Trace))
                logger.Trace("TSI Update based on msg: {0}\n{1}", table.MsgSeqNum, table);
        }

        /// <summary>
        /// Emits a single data row whose columns follow _updatedHeaders order. Headers for fields
        /// the bar lacks are omitted, so headers and data stay aligned. A date-typed key field is
        /// formatted as yyyy-MM-dd for interday and in round-trip "o" format otherwise, by
        /// assigning the string to the JValue returned by TryGetField.
        /// </summary>
        public JObject GenerateJsonData(ITSTable bar, bool interday)
        {
            var jObject = new JObject();
            var jheaders = new JArray();
            var jdata = new JArray();

            foreach (var h in _updatedHeaders)
            {
                var fieldName = h["name"]?.ToString();
                if (bar.TryGetField((h["name"])?.ToString(), out var field))
                {
                    if (fieldName == bar.KeyField && field.Type == Newtonsoft.Json.Linq.JTokenType.Date) 
                    {
                        var date = (DateTime)field.Value;
                        var format = interday ? "yyyy-MM-dd" : "o";
                        field.Value = date.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    jheaders.Add(h);
                    jdata.Add(field);
                }
            }
            jObject["headers"] = jheaders;
            jObject["data"] = new JArray { jdata };
            return jObject;
        }

        private JObject GenerateJsonData(ITSRecord record)
        {
            var jObject = new JObject();
            var jheaders = new JArray();
            var jdata = new JArray();

            foreach (var h in _updatedHeaders)
            {
                if (record.TryGetField((h["name"])?.ToString(), out var field))
                {
                    jheaders.Add(h);
                    jdata.Add(field);
                }
            }
            jObject["headers"] = jheaders;
            jObject["data"] = new JArray { jdata };
            return jObject;
        }
    }
}
