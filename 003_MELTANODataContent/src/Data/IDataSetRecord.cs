using System.Collections.Generic;

using MELTANO.Data.Content.Data;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Definition to data grid response. It covers universe and data.
    /// </summary>
    public interface IDataSetRecord
    {
        /// <summary>
        /// One instrument with its header fields and all of its rows.
        /// </summary>
        IDataSetUniverse Universe { get; }
        Newtonsoft.Json.Linq.JArray Fields { get; }
        IList<Newtonsoft.Json.Linq.JArray> Data { get; }
    }
}
