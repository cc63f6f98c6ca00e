using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal abstract partial class Summarizer
    {
        /// <summary>
        /// Turns the normalized records of one message into inserts and updates on the stream
        /// callbacks; each summarizer kind decides how records become rows.
        /// </summary>
        public abstract void SummarizeRecords(IList<ITSRecord> records);
    }
}
