/*
 * A market rule for one field. It generates a value from summarizer state, can report ints through
 * an optional callback, and carries a date-time type and a qualifier flag.
 */
using System;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IMarketRuleField
    {
        String Field { get; }
        JValue? GenerateValue(ISummarizer summarizer, Action<int>? qualifierCb = null);
        MarketRuleField.DateTimeType DateTimeType { get; }
        bool IsQualifier { get; }
    }
}
