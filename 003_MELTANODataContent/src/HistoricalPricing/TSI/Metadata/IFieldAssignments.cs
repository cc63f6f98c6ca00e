/*
 * Builds an ITSRecord from summarizer state, optional qualifier facts and an optional annotation.
 * It also lists the market rule fields for each field name.
 */
using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IFieldAssignments
    {
        ITSRecord AssignFields(ISummarizer summarizer, IList<string>? qualifierFacts, string? annotation);
        public bool TryGetMarketRules(string field, out IList<IMarketRuleField>? rules);
    }
}
