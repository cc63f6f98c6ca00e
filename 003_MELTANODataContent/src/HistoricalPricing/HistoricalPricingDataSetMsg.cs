/*
 * Reshapes one historical pricing response record into the data set layout by adding an Instrument
 * column taken from universe.ric. The ric is put first in the headers and at the front of each
 * data row, and the rows are stored under that ric as their only key. The header and row arrays
 * are changed in place inside the source JObject, not copied.
 */
using MELTANO.Data.Content.Data;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing
{
    internal class HistoricalPricingDataSetMsg : IDataSetMsg
    {
        private const string INSTRUMENT = "Instrument";
        public IDictionary<string, IList<JArray>> Data { get; set; }
        public JArray Headers { get; set; }
        public IList<JObject> Universe { get; set; }
        public int InstrumentOrdinal { get; set; }
        /// <summary>
        /// Starts as true and only becomes false when the record holds a non-empty data array.
        /// </summary>
        private readonly bool _isEmpty = true;
        public bool IsEmpty => this._isEmpty;

        public HistoricalPricingDataSetMsg(JObject record)
        {
            if (record != null)
            {
                ProcessRecord(record);
                // IsEmpty is judged from the raw data count even when no universe.ric was found
                // and Headers, Data and Universe were left null.
                if (record.SelectToken("data") is JArray data)
                {
                    _isEmpty = data.Count == 0;
                }
            }
        }

        private void ProcessRecord(JObject record)
        {
            if (record.SelectToken("universe.ric") is JValue universe)
            {
                UpdateUniverse(universe);

                ExtractHeaders(record["headers"] as JArray);

                ExtractData(record["data"] as JArray, universe.ToString());
            }
        }

        private void UpdateUniverse(JValue universe)
        {
            if (universe != null)
            {
                Universe = new List<JObject> { new JObject { { INSTRUMENT, universe.ToString() } } };
            }
        }

        private void ExtractHeaders(JArray headers)
        {
            if (headers != null)
            {
                // For example, headers [A, B] become [Instrument, A, B], which lines up with the
                // rows changed in ExtractData.
                headers.Insert(0, new JObject() { { "name", INSTRUMENT }, { "type", "string" } });
                Headers = headers;
            }
        }

        private void ExtractData(JArray data, string instrument)
        {
            if (data != null)
            {
                Data = new Dictionary<string, IList<JArray>>();
                var list = new List<JArray>();
                foreach (JToken row in data)
                {
                    // Entries that are not arrays are dropped silently, so they are not counted in
                    // the stored list.
                    if (row is JArray itemRow)
                    {
                        // A row [x, 1.5] for ric R becomes [R, x, 1.5].
                        itemRow.Insert(0, instrument);
                        list.Add(itemRow);
                    }
                }
                Data.Add(instrument, list);
            }
        }
    }
}
