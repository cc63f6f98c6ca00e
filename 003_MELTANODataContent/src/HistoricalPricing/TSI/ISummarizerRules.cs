/*
 * Steps for building summary bars from a streamed record. MapStreamingData yields an ITSTable, and
 * that table type is the mappedRecord the other methods take. GetDateOfRecord places the mapped
 * record in a bar date from the interval, multiplier and timestamp label. The bar methods then
 * start a new bar or merge into a partial one.
 */
using System;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface ISummarizerRules
    {
        ITSTable MapStreamingData(ITSTable partial, ITSRecord record, ISummarizer summarizer);
        DateTime GetDateOfRecord(Summaries.Interval interval, int intradayMultipler, ITSTable mappedRecord, Summaries.TimestampLabel timestampLabel);
        ITSTable DefineNewBar(ITSTable mappedRecord, DateTime summaryDate);
        ITSTable DefineUpdatedBar(ITSTable partial, ITSTable mappedRecord, DateTime summaryDate);
    }
}
