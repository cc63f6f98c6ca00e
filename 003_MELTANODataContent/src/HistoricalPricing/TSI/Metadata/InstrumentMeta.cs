/*
 * Fetches one instrument's metadata through a request definition, keeps the raw JSON, and parses
 * it into an exchange time zone, rule reference tables, qualifiers, data filter clauses matching
 * the container's record type, and trading sessions. LoadMetaDataAsync must run first; until it
 * succeeds the collections are empty and the time zone and sessions are null. Parsing runs in a
 * fixed order: time zone, reference data, qualifiers, filter clauses, then sessions.
 * DataFilterClause and TradingSessions are built with this instance, after the earlier parts are
 * already filled in. Every load failure surfaces as an InvalidOperationException.
 */
using Newtonsoft.Json;
using MELTANO.Data.Delivery.Request;
using static MELTANO.Data.Content.HistoricalPricing.Summaries;
using MELTANO.Data.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal class InstrumentMeta : IInstrumentMeta, IDisposable
    {
        private IInstrumentMetaRequestDefinition _instrumentMetaRequestDefinition = null;

        private List<DataFilterClause> _dataFilterClauses = new List<DataFilterClause>();
        private Dictionary<string, ReferenceTable> _rulesReferenceData = new Dictionary<string, ReferenceTable>();
        private Dictionary<string, IQualifierNode> _qualifiers = new Dictionary<string, IQualifierNode>();

        private JObject _rawData = null;

        private ITradingSessions _tradingSessions = null;
        private ITimeZone _exchangeTimeZone = null;

        public InstrumentMeta(IInstrumentMetaRequestDefinition instrumentMetaRequestDefinition = null)
        {
            // A null argument falls back to a default InstrumentMetaRequestDefinition, so the
            // field is non-null from construction until disposal.
            this._instrumentMetaRequestDefinition = instrumentMetaRequestDefinition ?? new InstrumentMetaRequestDefinition();
        }

        public async Task LoadMetaDataAsync(ISession session, IHistoricalContainer container, Interval interval)
        {
            var response = await this._instrumentMetaRequestDefinition.GetDataAsync(session, container).ConfigureAwait(false);

            // The message is built once and prefixes every exception thrown below, so each failure
            // names the instrument and interval.
            var baseMessage = String.Format("Failed to load Instrument Metadata for item: {0} - {1}", container.Instrument, interval);

            if (response.IsSuccess)
            {
                if (response.Data.Raw is JObject data)
                {
                    // The raw object is stored before the empty and parse checks, so RawData stays
                    // set even when those checks throw.
                    this._rawData = data;
                    if (data.HasValues)
                    {
                        // A false result means the filter clause or trading session stanza was
                        // missing, or no summary clause was found for a summary request.
                        if (!this.ParseMetaData(data, container, interval))
                        {
                            throw new InvalidOperationException($"{baseMessage}. Failed to parse metadata");
                        }
                        return;
                    }
                    else
                    {
                        throw new InvalidOperationException($"{baseMessage}. Response body is empty. No metadata found");
                    }
                }
                else
                {
                    throw new InvalidOperationException($"{baseMessage}. Expected Instrument Metadata to be a JObject");
                }
            }

            // Reached only when the response is not a success; the HTTP status is appended to the
            // message.
            throw new InvalidOperationException($"{baseMessage}. {response.HttpStatus}");
        }

        public IDictionary<string, ReferenceTable> RulesReferenceData => this._rulesReferenceData;
        public IDictionary<string, IQualifierNode> Qualifiers => this._qualifiers;
        public int ExchangeTimeZoneOffset
        {
            get
            {
                // Falls back to an offset of 0 when the time zone could not be resolved during
                // parsing.
                if (this._exchangeTimeZone != null)
                    return this._exchangeTimeZone.ExchangeTimeZoneOffset;
                return 0;
            }
        }

        public IList<DataFilterClause> DataFilterClauses => this._dataFilterClauses;

        public ITradingSessions TradingSessions => this._tradingSessions;

        public bool IfNoSummaryRulesAvailable { get; set; } = false;

        public JObject RawData => this._rawData;

        /// <summary>
        /// RuleReferenceData and Qualifiers are optional and skipped when absent, but the clause
        /// array and TradingSessions are required. State parsed before a failure is left in place.
        /// </summary>
        private bool ParseMetaData(JObject instrumentRules, IHistoricalContainer container, Interval interval)
        {
            this.ParseTimeZone(instrumentRules, container, interval);

            if (instrumentRules["RuleReferenceData"] is JObject rules)
            {
                this.ParseRuleReferenceData(rules);
            }

            if (instrumentRules["Qualifiers"] is JObject qualifiers)
            {
                this.ParseQualifiers(qualifiers);
            }

            if (instrumentRules.SelectToken("MarketRulesData.dataFilterClauses") is JArray dataFilterRules)
            {
                if (!this.ParseDataFilterClauses(dataFilterRules, container, interval))
                    return false;
            }
            else
            {
                logger.Error($"Failed to extract 'MarketRulesData.dataFilterClauses' stanza for {container.Instrument} - {interval}\n{instrumentRules}");
                return false;
            }

            if (instrumentRules.SelectToken("TradingSessions") is JArray tradingSessions)
            {
                this.ParseTradingSessions(tradingSessions, container);
            }
            else
            {
                logger.Error($"Failed to extract 'TradingSessions' stanza for {container.Instrument} - {interval}\n{instrumentRules}");
                return false;
            }

            logger.Info($"Completed metadata parsing for item: {container.Instrument} - {interval}");

            return true;
        }

        private void ParseTimeZone(JObject instrumentRules, IHistoricalContainer container, Interval interval)
        {
            // GMT is used when the metadata has no scalar TimeZone element.
            var timeZone = "GMT";

            if (instrumentRules["TimeZone"] is JValue tzValue)
            {
                timeZone = tzValue.ToString();
            }
            else
            {
                logger.Warn($"Failed to extract 'TimeZone' element for {container.Instrument} - {interval}.  Defaulting to: {timeZone}");
            }

            // If the global metadata is missing or does not know the name, the time zone is
            // cleared rather than left from an earlier load.
            if (Rules.GlobalMeta != null && Rules.GlobalMeta.TryGetTimeZone(timeZone, out ITimeZone  tzInfo))
            {
                this._exchangeTimeZone = tzInfo;
            }
            else
            {
                this._exchangeTimeZone = null;
                logger.Warn($"Failed to extract Time Zone: {timeZone} from Global Metadata");
            }
        }

        private void ParseRuleReferenceData(JObject rules)
        {
            // The first entry for a key is kept and later duplicates are ignored; entries whose
            // value is not an object are skipped. The dictionary is never cleared before adding,
            // so a second load keeps the earlier keys.
            foreach (var entry in rules)
            {
                if (!this._rulesReferenceData.ContainsKey(entry.Key))
                {
                    if (entry.Value is JObject value)
                    {
                        this._rulesReferenceData.Add(entry.Key, new ReferenceTable(value));
                    }
                }
            }
        }

        private void ParseQualifiers(JObject qualifiers)
        {
            // Uses the same rules as the reference data: the first key wins and non-object values
            // are skipped.
            foreach (var entry in qualifiers)
            {
                if (!this._qualifiers.ContainsKey(entry.Key))
                {
                    if (entry.Value is JObject value)
                    {
                        this._qualifiers.Add(entry.Key, new QualifierNode(value));
                    }
                }
            }
        }

        private bool ParseDataFilterClauses(JArray clauses, IHistoricalContainer container, Interval interval)
        {
            this.FilterAndAddClauses(clauses, container.RecordType);

            // The record type is a flag set, so this fails only when summaries are among the
            // requested types and no clause matched. A request without summaries may legitimately
            // end up with no clauses.
            if ((this._dataFilterClauses.Count == 0) && (container.RecordType & Rules.TsRecordType.Summary) != 0)
            {
                logger.Error($"Failed to find SUMMARY rules within metadata for {container.Instrument} - {interval}");
                return false;
            }

            return true;
        }

        private void FilterAndAddClauses(JArray clauses, Rules.TsRecordType requestType, bool nested = false)
        {
            // Each call has its own rootClause, so a nested array starts fresh instead of
            // inheriting the outer one's.
            string rootClause = null;
            foreach (var clause in clauses)
            {
                // A nested array is handled by a recursive call with nested set, and it may itself
                // contain further arrays.
                if (clause is JArray nestedClauses)
                {
                    this.FilterAndAddClauses(nestedClauses, requestType, true);
                    continue;
                }

                // The returned value carries any root clause number forward to the later clauses
                // in the same array.
                rootClause = this.AddDataFilterClause(requestType, nested, rootClause, clause);
            }
        }

        private string AddDataFilterClause(Rules.TsRecordType requestType, bool nested, string rootClause, JToken clause)
        {
            if ((clause is JObject value) && (value["recordGeneration"] is JObject recordGeneration))
            {
                var recordTypeToken = recordGeneration["recordType"];
                // A clause with a missing or null recordType is skipped without changing the root
                // clause.
                if ((recordTypeToken == null) || (recordTypeToken.Type == JTokenType.Null))
                    return rootClause;

                // Newtonsoft converts the JSON token to the enum, which may then be replaced by
                // the more specific value below.
                var recordType = recordTypeToken.ToObject<Rules.TsRecordType>();
                var tsCategory = recordGeneration.SelectToken("fieldAssignments[0].field")?.ToString();
                // When the first field assignment targets RecordType, its value can narrow the
                // type, for example "Auction" becomes TasAuction. Any other value keeps the parsed
                // type.
                if (tsCategory == "RecordType")
                {
                    switch (recordGeneration.SelectToken("fieldAssignments[0].value.value")?.ToString())
                    {
                        case "Auction":
                            recordType = Rules.TsRecordType.TasAuction;
                            break;
                        case "Settlement Price":
                            recordType = Rules.TsRecordType.TasSettlementPrice;
                            break;
                        case "Mkt. Condition":
                            recordType = Rules.TsRecordType.TasMarketCondition;
                            break;
                    }
                }

                // A clause is kept only if its type shares a flag with the request. For example, a
                // TasAuction clause is dropped unless TasAuction is among the requested types.
                if ((recordType & requestType) == 0)
                    return rootClause;

                // Only inside nested arrays, the first kept clause that has a clauseNumber
                // supplies the root for itself and for later clauses in that array. Top-level
                // clauses always get a null root.
                if (nested && (rootClause == null))
                {
                    if (clause["clauseNumber"] is JValue clauseValue)
                    {
                        rootClause = clauseValue.ToString();
                    }
                }

                this._dataFilterClauses.Add(new DataFilterClause(this, value, recordGeneration, recordType, rootClause));
            }

            return rootClause;
        }

        private void ParseTradingSessions(JArray tradingSessions, IHistoricalContainer container)
        {
            // Each load replaces any earlier sessions object instead of merging with it.
            this._tradingSessions = new TradingSessions(tradingSessions, container.Sessions, this);
        }

        private bool disposedValue;

        /// <summary>
        /// The managed cleanup runs only on an explicit dispose. The finalizer path sets the flag
        /// and nothing else.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this._dataFilterClauses?.Clear();
                    // Fresh empty collections are assigned so the properties return empty values
                    // rather than null after disposal.
                    this._dataFilterClauses = new List<DataFilterClause>();

                    this._rulesReferenceData?.Clear();
                    this._rulesReferenceData = new Dictionary<string, ReferenceTable>();

                    this._qualifiers?.Clear();
                    this._qualifiers = new Dictionary<string, IQualifierNode>();

                    // The clause and session references are dropped, but any DataFilterClause or
                    // TradingSessions that still holds this instance sees the cleared data.
                    this._rawData?.RemoveAll();
                    this._rawData = null;

                    this._instrumentMetaRequestDefinition = null;
                    this._tradingSessions = null;
                }

                this.disposedValue = true;
            }
        }

        ~InstrumentMeta()
        {
            this.Dispose(disposing: false);
        }

        /// <summary>
        /// Dispose is an explicit interface implementation, so callers must go through IDisposable,
        /// for example with a using statement.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
    }
}
