using Newtonsoft.Json.Linq;
using System.Data;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Metadata properties.
    /// </summary>
    public interface IMetaDataProperties
    {
        /// <summary>
        /// Results presented in a table form.
        /// </summary>
        DataTable Table { get; }

        /// <summary>
        /// Raw data response in JSON.
        /// </summary>
        JObject Raw { get; }
    }
}
