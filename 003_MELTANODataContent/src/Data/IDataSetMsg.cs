/*
 * Read-only view of one parsed message: rows grouped under string keys, column headers, universe
 * entries, an instrument ordinal and an emptiness flag.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    /// Definition to data response and meta.
    internal interface IDataSetMsg
    {
        IDictionary<string, IList<JArray>> Data { get; }
        JArray Headers { get; }
        IList<JObject> Universe { get; }
        int InstrumentOrdinal { get; }
        bool IsEmpty { get; }
    }
}
