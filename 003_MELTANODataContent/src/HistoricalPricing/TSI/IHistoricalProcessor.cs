/*
 * A disposable worker for one instrument's historical data. It is initialized from a container and
 * a summary interval, extracts historical data, normalizes it into ITSRecord lists, applies
 * streamed inserts and updates to the extraction, and delivers results through StreamCb. It also
 * exposes optional instrument metadata and a qualifier-filtering flag, and Reset returns it to a
 * fresh state.
 */
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface IHistoricalProcessor : IDisposable
    {
        /// <summary>
        /// The bool result reports initialization, so callers can check it before extracting data.
        /// </summary>
        Task<bool> InitAsync(IHistoricalContainer container, Summaries.Interval interval);
        /// <summary>
        /// openTask is nullable, so callers may extract without a stream open task.
        /// </summary>
        Task<String> ExtractHistoricalDataAsync(TaskCompletionSource<MELTANO.Data.Delivery.Stream.Stream.State>? openTask);
        Task<IList<ITSRecord>> NormalizeAsync(bool IsRefresh);
        void ApplyInsertToExtraction(string item, IDataSet data);
        void ApplyUpdateToExtraction(string item, IDataSet data);
        void DeliverHistoricalData();

        String Instrument { get; }
        HistoricalPricing.Sessions[] Sessions { get; }
        IStreamCallback StreamCb { get; }
        IInstrumentMeta? InstrumentMetadata { get; }

        bool ApplyQualifierFiltering { get; }
        void Reset(); 
    }
}
