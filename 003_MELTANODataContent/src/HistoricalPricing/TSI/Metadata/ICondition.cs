/*
 * A condition with a MarketRuleOperator, evaluated to a bool against a summarizer.
 */
using System;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface ICondition
    {
        MarketRuleOperator Operator { get; }
        Boolean EvaluateCondition(ISummarizer summarizer);
    }
}
