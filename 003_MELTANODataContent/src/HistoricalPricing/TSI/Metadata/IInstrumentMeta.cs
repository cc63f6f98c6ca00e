/*
 * Per-instrument metadata, loaded asynchronously with a session, container and summary interval.
 * It then exposes reference tables, qualifier nodes keyed by string, data filter clauses, optional
 * trading sessions, the raw JObject, the exchange time zone offset and a flag set when no summary
 * rules exist. It is disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IInstrumentMeta : IDisposable
    {
        Task LoadMetaDataAsync(ISession session, IHistoricalContainer container, Summaries.Interval interval);
        IDictionary<string, ReferenceTable> RulesReferenceData { get; }
        IDictionary<string, IQualifierNode> Qualifiers { get; }
        IList<DataFilterClause> DataFilterClauses { get; }
        ITradingSessions? TradingSessions { get; }
        JObject RawData { get; }
        int ExchangeTimeZoneOffset { get; }
        bool IfNoSummaryRulesAvailable { get; }
    }

}
