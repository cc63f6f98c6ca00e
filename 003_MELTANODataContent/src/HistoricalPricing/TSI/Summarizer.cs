/*
 * Turns each streaming JSON message into field dictionaries and passes it on for summarizing.
 * ProcessMsgAsync replaces CurrentData with the message's Fields, converted to plain CLR values,
 * and adds the current time and sequence number under reserved keys. It then asks the processor to
 * normalize records and hands any it returns to SummarizeRecords. Afterwards CurrentData is copied
 * into PrevData and merged into CachedData, so PrevData still holds the previous message while
 * records are summarized. Field checks and the timestamp offset come from the TSBars built in the
 * constructor and set up through InitHistoricalBar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal abstract partial class Summarizer : ISummarizer, IDisposable
    {
        public abstract Summaries.Interval Interval { get; }
        public IDictionary<string, object> CurrentData { get; } = new Dictionary<string, object>();
        /// <summary>
        /// Empty until the first message has been handled.
        /// </summary>
        public IDictionary<string, object> PrevData { get; } = new Dictionary<string, object>();
        /// <summary>
        /// Cache for MsgSeqNumber; it is cleared on each message so the next read converts the new
        /// sequence number.
        /// </summary>
        private int? _msgSeqNumber;
        protected IHistoricalProcessor _processor;
        protected readonly ITSBars _historicalBar;
        protected readonly ISummarizerRules _summarizerRules;
        protected readonly Summaries.Interval _interval;
        private readonly string[] _userDefinitionRules;
        /// <summary>
        /// Reserved keys stored in CurrentData beside the message's own field names.
        /// </summary>
        public const string CurrentDateTime = "_CURRENT_DATETIME_";
        public const string SequenceNum = "_SEQUENCE_NUMBER_";
        public const string Qualifiers = "QUALIFIERS";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected Summarizer(
            string instrument,
            IHistoricalProcessor processor,
            Summaries.Interval interval,
            bool interday = false,
            ISummarizerRules summarizerRules = null,
            string[] userDefinitionFields = null)
        {
            _interval = interval;
            _processor = processor;

            _historicalBar = new TSBars(interday);
            var tradingSessions = processor.InstrumentMetadata.TradingSessions;
            // When the caller passes no rules, default rules are built from the interday flag and
            // the instrument's trading sessions.
            _summarizerRules = summarizerRules ?? new SummarizerRules(interday, tradingSessions);
            _userDefinitionRules = userDefinitionFields;
        }

        public void InitHistoricalBar(JToken data, ITSTable blendingTable)
        {
            _historicalBar.Init(data, blendingTable, _interval, _userDefinitionRules);
        }

        /// <summary>
        /// Always zero, because messages are processed inline and never queued.
        /// </summary>
        public int NumMessagesQueued => 0;

        public async Task ProcessMsgAsync(JObject msg)
        {
            try
            {
                LastMsg = msg;

                // If the message has no Fields object, the copy fails after CurrentData has been
                // cleared, and the outer handler logs it.
                PopulateDictionary(msg["Fields"] as JObject, CurrentData);
                CurrentData[CurrentDateTime] = GetCurrentTime;

                var seqNo = LastMsg["SeqNumber"];
                // CurrentData was just cleared, so the message's SeqNumber token is added unless
                // Fields itself carried this key.
                if (!CurrentData.ContainsKey(SequenceNum))
                {
                    CurrentData.Add(SequenceNum, seqNo);
                }
                _msgSeqNumber = null;

                try
                {
                    // A summarizing failure is logged here, so PrevData and CachedData are still
                    // updated for this message.
                    await ProcessDataAsync(LastMsg["Type"]?.ToString() == "Refresh").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Problems Summarizing record");
                }
                
                PopulateDictionary(CurrentData, PrevData);
                // CachedData accumulates across messages: keys are overwritten but never removed.
                // For example, {BID:1, ASK:2} followed by {BID:3} leaves CachedData with BID 3 and
                // ASK 2, while PrevData holds only BID 3 plus the reserved keys.
                if (CachedData == null)
                {
                    CachedData = new Dictionary<string, object>();
                    PopulateDictionary(CurrentData, CachedData);
                }
                else
                {
                    foreach (var kvp in CurrentData)
                    {
                        CachedData[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Problems summarizing records");
            }
        }

        /// <summary>
        /// Virtual so a derived class can supply a different clock.
        /// </summary>
        protected virtual DateTime GetCurrentTime => DateTime.UtcNow;

        public bool HistoricalFieldExists(string field)
        {
            return field != null && _historicalBar.FieldExists(field);
        }

        public bool HistoricalFieldExists(IMarketRuleField ruleField)
        {
            // Qualifier rule fields are looked up under the QUALIFIERS column. Any field with a
            // DateTimeType other than None counts as present even without a column.
            var historicalField = ruleField.IsQualifier ? Qualifiers : ruleField.Field;
            return _historicalBar.FieldExists(historicalField) || ruleField.DateTimeType != MarketRuleField.DateTimeType.None;
        }

        public bool DefinitionFieldExists(IMarketRuleField ruleField)
        {
            if (_userDefinitionRules == null || _userDefinitionRules.Length == 0)
                return false;

            // Entries may hold comma-separated lists, and the list is rebuilt on each call. For
            // example, ["BID, ASK", "TRDPRC_1"] gives BID, ASK and TRDPRC_1, matched by exact
            // string equality.
            var expandedRules = _userDefinitionRules
                .SelectMany(f => f.Split(','))
                .Select(f => f.Trim())
                .Where(f => !string.IsNullOrEmpty(f));

            return expandedRules.Contains(ruleField.Field);
        }

        public JToken LastMsg { get; set; }

        public IDictionary<string, object> CachedData { get; set; }

        public IHistoricalProcessor Processor => _processor;

        /// <summary>
        /// A new JValue is built on every read from the stored sequence number.
        /// </summary>
        public JValue SeqNumber => MsgSeqNum();

        public int MsgSeqNumber
        {
            get
            {
                // Converted once per message, because ProcessMsgAsync clears the cache.
                if (_msgSeqNumber == null)
                {
                    _msgSeqNumber = SeqNumber.ToObject<int>();
                }
                return _msgSeqNumber.Value;
            }
        }

        public JValue PrevCumulativeVolume { get; set; }

        public DateTime CurrentTimestamp
        {
            get
            {
                // The stored message time is shifted by the offset; if there is no stored time,
                // the present UTC time is returned unshifted.
                if (CurrentData != null && CurrentData.TryGetValue(CurrentDateTime, out var dateTime) && dateTime is DateTime)
                {
                    return ((DateTime)dateTime).AddMilliseconds(CurrentTimestampOffset);
                }
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The delay, negated and used as milliseconds: a DelayedDataTimestampOffset of 900000
        /// moves CurrentTimestamp back 15 minutes.
        /// </summary>
        public double CurrentTimestampOffset => -_historicalBar.DelayedDataTimestampOffset;

        private async Task ProcessDataAsync(bool isRefresh)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.Trace($"TSI: Processing message with seqno: {SeqNumber} {_processor.Instrument}: interval: {Interval}");
            }

            var records = await _processor.NormalizeAsync(isRefresh).ConfigureAwait(false);
            // Only a non-empty record list is summarized; a null or empty list means there is
            // nothing to do for this message.
            if (records != null && records.Count > 0)
            {
                SummarizeRecords(records);
            }
        }

        private JValue MsgSeqNum()
        {
            if (CurrentData != null && CurrentData.TryGetValue(SequenceNum, out object seqNum))
            {
                // The stored value may be a JToken or a converted number, and Convert.ToInt32
                // accepts both; a null value gives 0, and a missing key also yields 0.
                return new JValue(System.Convert.ToInt32(seqNum));
            }
            return new JValue(0);
        }

        #region IDisposable

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }
        ~Summarizer()
        {
            Dispose(false);
        }

        void System.IDisposable.Dispose()
        {
            Dispose(true);
            // Explicit disposal skips the finalizer; both paths only set disposedValue.
            System.GC.SuppressFinalize(this);
        }

        #endregion

        private void PopulateDictionary(JObject jObject, IDictionary<string, object> dict)
        {
            // Cleared first so keys missing from the new source do not carry over from the last
            // one.
            dict.Clear();
            foreach (var kvp in jObject)
            {
                dict[kvp.Key] = ConvertJToken(kvp.Value);
            }
        }

        private void PopulateDictionary(IDictionary<string, object> source, IDictionary<string, object> target)
        {
            target.Clear();
            foreach (var kvp in source)
            {
                target[kvp.Key] = kvp.Value;
            }
        }

        private static object ConvertJToken(JToken token)
        {
            // Primitives become long, double, string, bool or null. Any other token type, such as
            // a date or a nested object, is kept as its ToString text.
            switch (token.Type)
            {
                case JTokenType.Integer:
                    return (long)token;
                case JTokenType.Float:
                    return (double)token;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Null:
                    return null;
                default:
                    return token.ToString();
            }
        }

        private bool disposedValue;
    }
}
