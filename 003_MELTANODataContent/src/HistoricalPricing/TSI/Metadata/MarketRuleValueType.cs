/*
 * Sources a rule value can come from, each with an explicit number from 0 to 8.
 */
namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal enum MarketRuleValueType
    {
        FidCurrent = 0,
        FidPrevious = 1,
        FidLatest = 2,
        Constant = 3,
        CaptureTimestampMessage = 4,
        RTLMessage = 5,
        RICRecord = 6,
        EnvValue = 7,
        TemplateNumberRecord = 8        
    }
}
