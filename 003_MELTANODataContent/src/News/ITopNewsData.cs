using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top news data.
    /// </summary>
    public interface ITopNewsData
    {
        /// <summary>
        /// Dictionary contains defined channels with a list of related stories.
        /// </summary>
        IDictionary<string, IList<ITopNewsPage>> Categories { get; }

        /// <summary>
        /// Raw data response.
        /// </summary>
        JToken Raw { get; }
    }
}
