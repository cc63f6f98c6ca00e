using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Search data.
    /// </summary>
    public interface ISearchData
    {
        /// <summary>
        /// The estimated count of Documents that satisfy the request.
        /// </summary>
        int? Total { get; }

        /// <summary>
        /// Items that contain the terms from one of the navigator values.
        /// </summary>
        IList<JObject> Hits { get; }

        /// <summary>
        /// Results presented in a table form.
        /// </summary>
        DataTable Table { get; }

        /// <summary>
        /// Holds the key/value pairs supported by the navigators associated with the content's view.
        /// </summary>
        JObject Navigators { get; }

        /// <summary>
        /// Warnings presented in a case there wasn't exact match found.
        /// </summary>
        IList<string> Warnings { get; }

        /// <summary>
        /// Raw data response in JSON.
        /// </summary>
        JObject Raw { get; }
    }
}
