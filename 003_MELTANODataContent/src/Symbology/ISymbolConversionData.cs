using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data;

namespace MELTANO.Data.Content.Symbology
{
    /// <summary>
    /// Symbol conversion data.
    /// </summary>
    public interface ISymbolConversionData
    {
        /// <summary>
        /// Dictionary of results where key is item content search was made for.
        /// Note: it only contains items that were successfully matched.
        /// </summary>
        IDictionary<string, ISymbolConversionMatches> Matches { get; }

        /// <summary>
        /// Results presented in a table form.
        /// </summary>
        DataTable Table { get; }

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
