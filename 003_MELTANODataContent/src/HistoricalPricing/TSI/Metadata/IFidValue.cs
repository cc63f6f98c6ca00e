/*
 * Pairs a field entry with a value type and evaluates it against a summarizer; acceptNull defaults
 * to false.
 */
using System;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IFidValue
    {
        IFidEntry FidEntry { get; }
        MarketRuleValueType Type { get; }

        JValue? EvalulateValue(ISummarizer summarizer, Boolean acceptNull = false);
    }
}
