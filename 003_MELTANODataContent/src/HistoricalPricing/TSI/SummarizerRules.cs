/*
 * Turns streaming records into time-series bars. MapStreamingData projects a record onto the
 * fields of the current partial bar, GetDateOfRecord picks the timestamp of the bar the record
 * belongs to, and DefineNewBar or DefineUpdatedBar then build the bar content. Every rule lookup
 * uses the derivation-rule set and interday flag fixed at construction. Only the first rule of a
 * field drives bar values. Week bucketing depends on the trading sessions' end-of-week day; the
 * other period boundaries are computed in UTC from the calendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal class SummarizerRules : ISummarizerRules
    {
        private readonly bool _isInterday;
        private readonly ITradingSessions _tradingSessions;
        private readonly IDerivationRules _derivationRules;

        /// <summary>
        /// When no rule set is passed, the global derivation rules from Rules.GlobalMeta are used.
        /// </summary>
        public SummarizerRules(bool isInterday, ITradingSessions tradingSessions, IDerivationRules derivationRules = null)
        {
            _isInterday = isInterday;
            _tradingSessions = tradingSessions;
            _derivationRules = derivationRules ?? Rules.GlobalMeta.DerivationRules;
        }

        /// <summary>
        /// The result carries the partial bar's key field, but the record's own timestamp and
        /// sequence number. Fields of the partial bar without derivation rules are left out
        /// entirely.
        /// </summary>
        public ITSTable MapStreamingData(ITSTable partial, ITSRecord record, ISummarizer summarizer)
        {
            var mappedRecord = new TSTable(partial.KeyField, new JValue(record.Timestamp), record.MsgSeqNum);
            foreach (var element in partial.Table)
            {
                IList<IDerivationRule> rules;
                if (_derivationRules.TryGetRules(_isInterday, element.Key, out rules))
                {
                    // A value read directly from the record takes priority. Market-rule generation
                    // is only tried when no rule source matched a record field.
                    AddMappedData(record, mappedRecord, element, rules);
                    if (!mappedRecord.ContainsKey(element.Key))
                        AddUnmappedData(record, mappedRecord, element, rules, summarizer);
                }
            }
            return mappedRecord;
        }

        /// <summary>
        /// Rules are tried in list order, and the first rule whose source field exists in the
        /// record supplies the value, so rule order sets source priority.
        /// </summary>
        private static void AddMappedData(ITSRecord record, TSTable table, KeyValuePair<string, JValue> element, IList<IDerivationRule> rules)
        {
            foreach (var rule in rules)
            {
                JValue value;
                if (record.TryGetField(rule.Source, out value))
                {
                    table.Add(element.Key, value);
                    break;
                }
            }
        }

        /// <summary>
        /// For each rule's source, the market-rule fields are tried from the last back to the
        /// first. The first non-null generated value is stored and ends both loops. If nothing
        /// yields a value, the field stays absent.
        /// </summary>
        private static void AddUnmappedData(ITSRecord record, TSTable table, KeyValuePair<string, JValue> element, IList<IDerivationRule> rules, ISummarizer summarizer)
        {
            bool foundData = false;
            foreach (var rule in rules)
            {
                IList<IMarketRuleField> marketRules;
                if (record.MarketRules.TryGetMarketRules(rule.Source, out marketRules))
                {
                    for (int n = marketRules.Count - 1; n >= 0; n--)
                    {
                        JValue value = marketRules[n].GenerateValue(summarizer, null);
                        if (value != null)
                        {
                            table.Add(element.Key, value);
                            foundData = true;
                            break;
                        }
                    }
                    if (foundData)
                        break;
                }
            }
        }

        /// <summary>
        /// A startPeriod label marks a bar by its first instant; any other label marks it by its
        /// end. P1D keeps the timestamp unchanged, and any interval not listed is treated as
        /// intraday minutes.
        /// </summary>
        public DateTime GetDateOfRecord(Summaries.Interval interval, int intradayMultipler, ITSTable mappedRecord, Summaries.TimestampLabel timestampLabel)
        {
            DateTime record = mappedRecord.Timestamp;
            var legacyStartPeriod = timestampLabel == Summaries.TimestampLabel.startPeriod;
            DateTime summaryDate;

            switch (interval)
            {
                case Summaries.Interval.P1D:
                    summaryDate = mappedRecord.Timestamp;
                    break;
                case Summaries.Interval.P7D:
                case Summaries.Interval.P1W:
                    summaryDate = GetWeekSummaryDate(record, legacyStartPeriod);
                    break;
                case Summaries.Interval.P1M:
                    summaryDate = GetMonthSummaryDate(record, legacyStartPeriod);
                    break;
                case Summaries.Interval.P3M:
                    summaryDate = GetQuarterlySummaryDate(record, legacyStartPeriod);
                    break;
                case Summaries.Interval.P12M:
                case Summaries.Interval.P1Y:
                    summaryDate = GetYearlySummaryDate(record, legacyStartPeriod);
                    break;
                default:
                    summaryDate = GetIntradaySummaryDate(record, intradayMultipler, legacyStartPeriod);
                    break;
            }

            return summaryDate;
        }

        /// <summary>
        /// Only the first rule of each field is applied, over a set holding just the mapped record.
        /// Fields whose rule yields null are dropped from the bar.
        /// </summary>
        public ITSTable DefineNewBar(ITSTable mappedRecord, DateTime summaryDate)
        {
            var bar = new TSTable(mappedRecord.KeyField, new JValue(summaryDate), mappedRecord.MsgSeqNum);
            var recordSet = new List<ITSTable> { mappedRecord };

            foreach (var field in mappedRecord.Table.Select(x => x.Key))
            {
                IList<IDerivationRule> rules;
                if (_derivationRules.TryGetRules(_isInterday, field, out rules))
                {
                    var value = rules[0].FindValueInSet(recordSet, field);
                    if (value != null)
                        bar.Add(field, value);
                }
            }
            return bar;
        }

        /// <summary>
        /// A field is written only when its first rule is a DerivationLastRule or the derived value
        /// differs from the partial bar's, so an unchanged field is left out of the update bar.
        /// </summary>
        public ITSTable DefineUpdatedBar(ITSTable partial, ITSTable mappedRecord, DateTime summaryDate)
        {
            var bar = new TSTable(mappedRecord.KeyField, new JValue(summaryDate), mappedRecord.MsgSeqNum);
            var recordSet = new List<ITSTable> { partial, mappedRecord };

            foreach (var field in mappedRecord.Table.Select(x => x.Key))
            {
                IList<IDerivationRule> rules;
                if (_derivationRules.TryGetRules(_isInterday, field, out rules))
                {
                    var rule = rules[0];
                    var value = rule.FindValueInSet(recordSet, field);
                    bool isFieldCompatible = rule is DerivationLastRule || value.CompareTo(partial.Table[field]) != 0;
                    if (isFieldCompatible)
                        bar.Add(field, value);
                }
            }

            return bar;
        }

        /// <summary>
        /// With EndOfWeek 5 and a record on a Wednesday (3), daysToAdd is 2 and the bar falls on
        /// Friday; with startPeriod it becomes -4, the Saturday before. A record after the
        /// end-of-week day gives a negative difference, which is replaced by 6.
        /// </summary>
        private DateTime GetWeekSummaryDate(DateTime record, bool isStartPeriod)
        {
            var daysToAdd = _tradingSessions.EndOfWeek- (int)record.DayOfWeek;
            if(daysToAdd<0)
                daysToAdd = 6;
            if (isStartPeriod)
                daysToAdd -= 6;
            return record.AddDays(daysToAdd);
        }

        /// <summary>
        /// The end-period value steps to the first of the next month, goes back one second and
        /// drops the time. A record in February yields February's last day, whether that is the
        /// 28th or the 29th.
        /// </summary>
        private static DateTime GetMonthSummaryDate(DateTime record, bool isStartPeriod)
        {
            if (isStartPeriod)
                return new DateTime(record.Year, record.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            var date = record.AddMonths(1);
            var summarizedDate = new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            summarizedDate = summarizedDate.AddSeconds(-1);

            return summarizedDate.Date;
        }

        private static DateTime GetQuarterlySummaryDate(DateTime record, bool isStartPeriod)
        {
            // Integer division maps months 1-3 to quarter 1, 4-6 to quarter 2 and so on. Month 5
            // gives (5+2)/3 = 2, so the start month is 4 and the end is the last day of month 6.
            var quarter = (record.Month + 2) / 3;

            if (isStartPeriod)
                return new DateTime(record.Year, (quarter * 3) - 2, 1, 0, 0, 0, DateTimeKind.Utc);

            var summarizedDate = new DateTime(record.Year, quarter * 3, 1, 0, 0, 0, DateTimeKind.Utc);
            summarizedDate = summarizedDate.AddMonths(1);
            summarizedDate = summarizedDate.AddSeconds(-1);

            return summarizedDate.Date;
        }

        private static DateTime GetYearlySummaryDate(DateTime record, bool isStartPeriod)
        {
            if (isStartPeriod)
                return new DateTime(record.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            return new DateTime(record.Year, 12, 31, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// Seconds are dropped and the minutes since midnight are bucketed by the multiplier. With
        /// 15 and 10:07, 607 % 15 = 7, giving 10:00 for startPeriod and 10:15 otherwise. A record
        /// at exactly 10:15 gives 10:15 for startPeriod but 10:30 for the end label. A multiplier
        /// of zero throws DivideByZeroException.
        /// </summary>
        private static DateTime GetIntradaySummaryDate(DateTime record, int multiplier, bool isStartPeriod)
        {
            var dayRecord = new DateTime(record.Year, record.Month, record.Day, record.Hour, record.Minute, 0, DateTimeKind.Utc);
            var currentInterval = ((dayRecord.Hour * 60) + dayRecord.Minute) % multiplier;

            var recordsToAdd = isStartPeriod ? -currentInterval : multiplier - currentInterval;
            return dayRecord.AddMinutes(recordsToAdd);
        }
    }
}
