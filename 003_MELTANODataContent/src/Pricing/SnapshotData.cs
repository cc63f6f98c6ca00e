/*
 * Wraps a JSON array of snapshot messages: the constructor builds a PriceData from each element
 * and indexes it by its ItemName, while Raw keeps the array as passed.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Snapshot messages, one per instrument, keyed by the message's Key.Name.
    /// </summary>
    internal class SnapshotData : ISnapshotData
    {
        public SnapshotData(JArray raw)
        {
            Raw = raw;
            Prices = new Dictionary<string, IPriceData>();
            foreach (var item in raw)
            {
                var price = new PriceData(item);
                if (price.ItemName != null)
                {
                    // A repeated name keeps the last message; messages with no name are left out
                    // of Prices but stay in Raw.
                    Prices[price.ItemName] = price;
                }
            }
        }

        public JToken Raw { get; }

        public IDictionary<string, IPriceData> Prices { get; }
    }
}
