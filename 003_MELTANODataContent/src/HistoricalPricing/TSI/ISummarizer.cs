/*
 * Starts from a historical bar and a blending table given to InitHistoricalBar, then processes
 * incoming JSON messages asynchronously. It tracks sequence numbers, the last message, current,
 * previous and cached field values, the current timestamp with its offset, and the queued message
 * count. It also summarizes ITSRecord lists and reports whether a field exists in the historical
 * data or in the definition.
 */
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    /// <summary>
	/// Summarizer combines the responsibilities of source and destination payloads.
    /// </summary>
    internal interface ISummarizer : IDisposable
    {
        void InitHistoricalBar(JToken data, ITSTable blendingTable);
        Task ProcessMsgAsync(JObject msg);
        JValue SeqNumber { get; }
        int MsgSeqNumber { get; }
        JToken LastMsg { get; }

        Summaries.Interval Interval { get; }

        IDictionary<string, object> CurrentData { get; }
        IDictionary<string, object> PrevData { get; }
        IDictionary<string, object> CachedData { get; }
        /// <summary>
        /// This is the only settable member here, so callers can overwrite the previous cumulative
        /// volume from outside.
        /// </summary>
        JValue PrevCumulativeVolume { get; set; }
        DateTime CurrentTimestamp { get; }
        double CurrentTimestampOffset { get; }

        int NumMessagesQueued { get; }


        bool HistoricalFieldExists(IMarketRuleField ruleField);
        bool HistoricalFieldExists(String field);
        bool DefinitionFieldExists(IMarketRuleField ruleField);
        IHistoricalProcessor Processor { get; }
        void SummarizeRecords(IList<ITSRecord> records);
    }
}
