/*
 * Holds the bars of a summarization. Init loads historical JSON and a blending table for an
 * interval, optionally limited to the user's definition fields. A partial bar can be summarized at
 * a given time with optional derivation rules, and the full bar can be updated. Blended values can
 * be filtered from records or tables. The Publish methods send a record or table as an insert or
 * an update to an optional callback, flagged as interday or not. GenerateJsonData renders one bar
 * as JSON.
 */
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using Newtonsoft.Json.Linq;
using System;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface ITSBars
    {
        Summaries.TimestampLabel TimestampLabel { get; }
        DateTime LastStreamingDate { get; }
        DateTime PartialBarTimestamp { get; }
        ITSTable FullBar { get; }
        DateTime BlendingTimestamp { get; }
        double DelayedDataTimestampOffset { get; }
        void Init(JToken historicalData, ITSTable blendingTable, Summaries.Interval interval, string[]? userDefinitionFields = null);

        bool FieldExists(String field);
        void UpdateFullBar();
        ITSTable SummarizePartialBar(DateTime datetime, IDerivationRules? derivatives = null);
        void FilterBlendedValues(ITSRecord record);
        void FilterBlendedValues(ITSTable table);
        JObject GenerateJsonData(ITSTable bar, Boolean interday);
        void PublishInsert(ITSRecord record, IStreamCallback? cb, Boolean interday);
        void PublishInsert(ITSTable table, IStreamCallback? cb, Boolean interday);
        void PublishUpdate(ITSRecord record, IStreamCallback? cb, Boolean interday);
        void PublishUpdate(ITSTable table, IStreamCallback? cb, Boolean interday);
        void UndoSummarizedRecordTimestamp();
    }
}
