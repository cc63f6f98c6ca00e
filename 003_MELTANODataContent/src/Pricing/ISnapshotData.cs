using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Pricing snapshot data.
    /// </summary>
    public interface ISnapshotData
    {
        /// <summary>
        /// Raw data response.
        /// </summary>
        JToken Raw { get; }

        /// <summary>
        /// Dictionary contains snapshot data. Key is universe.
        /// </summary>
        IDictionary<string, IPriceData> Prices { get; }
    }
}
