using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Holds the raw top-news response; Headlines is not filled here and stays null until something
    /// sets it.
    /// </summary>
    internal class TopNewsHeadlinesData : ITopNewsHeadlinesData
    {
        public TopNewsHeadlinesData(JToken response)
        {
            Raw = response;
        }

        /// <summary>
        /// A list of top news.
        /// </summary>
        public IList<ITopNewsHeadlinesNode> Headlines { get; set; }

        /// <summary>
        /// The response of what is returned by Top-news endpoint.
        /// </summary>
        public JToken Raw { get; }
    }
}
