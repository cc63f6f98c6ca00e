/*
 * Holds one streaming message as a map from field name to JSON value, with a sequence number,
 * record type, annotation and the market rules used to fill it. The timestamp starts from the
 * default passed in, truncated to a date for summary records. Appending a date-typed field
 * replaces it. IsInTradingSession checks the record against the trading sessions and may rewrite
 * its timestamp and date fields for interday use. IsBlended compares the record with the
 * historical blending point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal class TSRecord : ITSRecord
    {
        private readonly Dictionary<string, JValue> _fields = new Dictionary<string, JValue>();
        private readonly string _annotation;
        private DateTime _timestamp;
        private DateTime _defaultTimestamp;
        private readonly int _msgSeqNum;
        private readonly TsRecordType _recordType;
        private bool _timeGranular;
        private bool _containsDate;
        private readonly IFieldAssignments _marketRules;

        public DateTime Timestamp { get { return _timestamp; } }
        public int MsgSeqNum { get { return _msgSeqNum; } }
        /// <summary>
        /// Readable label for the record type; types not listed give "none".
        /// </summary>
        public string Type
        {
            get
            {
                switch (_recordType)
                {
                    case TsRecordType.Taq: return "quote";
                    case TsRecordType.Tas: return "trade";
                    case TsRecordType.Correction: return "correction";
                    case TsRecordType.Summary: return "summary";
                    case TsRecordType.TasAuction: return "auction";
                    case TsRecordType.TasMarketCondition: return "mkt. condition";
                    case TsRecordType.TasSettlementPrice: return "settlement price";
                    default: return "none";
                }
            }
        }
        public IDictionary<string, JValue> Table { get { return _fields; } }
        public IFieldAssignments MarketRules { get { return _marketRules; } }
        public string Annotation { get { return _annotation; } }
        public IList<int> QualifierActions { get; set; }

        public TSRecord(IFieldAssignments marketRules, string annotation, DateTime defaultTimestamp, int seqnum, TsRecordType recordType)
        {
            _marketRules = marketRules;
            _annotation = annotation;

            _msgSeqNum = seqnum;
            _recordType = recordType;
            // This is a bitwise test, so any record type that includes the Summary flag is treated
            // as date-only: its timestamp keeps only the date, and it is not time-granular.
            if ((recordType & TsRecordType.Summary) != 0)
            {
                _timestamp = defaultTimestamp.Date;
                _defaultTimestamp = defaultTimestamp.Date;
                _timeGranular = false;
            }
            else
            {
                _timestamp = defaultTimestamp;
                _defaultTimestamp = defaultTimestamp;
                _timeGranular = true;
            }
        }

        /// <summary>
        /// The first value appended for a field wins, and later ones are ignored. A Date or
        /// DateTime typed field also becomes the record timestamp, marked as UTC without
        /// conversion, and sets whether the record is time-granular.
        /// </summary>
        public void Append(IMarketRuleField field, JValue value)
        {
            if (!_fields.ContainsKey(field.Field))
            {
                _fields[field.Field] = value;
                switch (field.DateTimeType)
                {
                    case MarketRuleField.DateTimeType.Date:
                        _containsDate = true;
                        _timestamp = value.ToObject<DateTime>();
                        _timestamp = DateTime.SpecifyKind(_timestamp, DateTimeKind.Utc);
                        _timeGranular = false;
                        break;
                    case MarketRuleField.DateTimeType.DateTime:
                        _containsDate = true;
                        _timestamp = value.ToObject<DateTime>();
                        _timestamp = DateTime.SpecifyKind(_timestamp, DateTimeKind.Utc);
                        _timeGranular = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Unlike the market-rule overload, this never changes the timestamp or the date flag.
        /// </summary>
        public void Append(string field, JValue value)
        {
            if (!_fields.ContainsKey(field))
                _fields[field] = value;
        }

        public void Remove(string field)
        {
            _fields.Remove(field);
        }

        public bool TryGetField(string field, out JValue value)
        {
            return _fields.TryGetValue(field, out value);
        }

        /// <summary>
        /// True when the record timestamp is at or after the given blending date; equal times count
        /// as blended.
        /// </summary>
        public bool IsBlended(DateTime historicalBlendedDate)
        {
            var currentDate = _timestamp;
            var totalMilliseconds = (currentDate - historicalBlendedDate).TotalMilliseconds;
            return totalMilliseconds >= 0;
        }

        /// <summary>
        /// Interday records without time granularity always count as in session. For an in-session,
        /// time-granular interday record that the sessions can summarize, the timestamp is
        /// replaced, a DATE field is added as yyyy-MM-dd, and DATETIME is removed. The Add call
        /// throws if DATE already exists.
        /// </summary>
        public bool IsInTradingSession(ITradingSessions tradingSessions, bool interday)
        {
            var inSession = true;

            if (_timeGranular || !interday)
            {
                var timestamp = GetCollectionDateTime();
                inSession = tradingSessions.InSession(timestamp);
                DateTime? summarizedTimestamp;
                if (inSession && interday && _timeGranular && tradingSessions.TrySummarizeTimestamp(timestamp, out summarizedTimestamp))
                {
                    _timestamp = summarizedTimestamp.Value;
                    _fields.Add("DATE", new JValue(_timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                    _fields.Remove("DATETIME");
                }
            }
            return inSession;
        }

        /// <summary>
        /// A record is empty when it has no fields, or a single field after a date-typed field was
        /// appended, i.e. a record carrying only its date.
        /// </summary>
        public bool IsEmpty()
        {
           
            return _fields.Count == 0 || (_fields.Count == 1 && _containsDate);
        }

        /// <summary>
        /// Uses the default timestamp when the record's own timestamp is at least three minutes
        /// earlier. With a default of 10:00, a timestamp of 09:56 gives 10:00, and 09:58 stays
        /// 09:58.
        /// </summary>
        protected virtual DateTime GetCollectionDateTime()
        {
            return System.DateTime.Compare(_timestamp, _defaultTimestamp.AddMinutes(-3)) <= 0 ? _defaultTimestamp : _timestamp;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("{ - ");
            builder.AppendLine(_annotation);
            builder.AppendLine(string.Format("\tTimestamp: {0}", _timestamp));
            builder.AppendLine(string.Format("\tMsgSeqNum: {0}", _msgSeqNum));
            foreach (var element in _fields)
                builder.AppendLine(string.Format("\t{0}: {1}", element.Key, element.Value));
            builder.AppendLine("}");
            return builder.ToString();
        }
    }
}
