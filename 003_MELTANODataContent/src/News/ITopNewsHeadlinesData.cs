using System.Collections.Generic;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top News Headlines data.
    /// </summary>
    public interface ITopNewsHeadlinesData
    {
        /// <summary>
        /// List of headlines stories.
        /// </summary>
        IList<ITopNewsHeadlinesNode> Headlines { get; }

        /// <summary>
        /// Raw data response.
        /// </summary>
        Newtonsoft.Json.Linq.JToken Raw { get; }
    }
}
