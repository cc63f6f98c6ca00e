using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// This class holds the content related with news headlines.
    /// </summary>
    internal class HeadlinesData : IHeadlinesData
    {
        /// <summary>
        /// Headlines starts null here; HeadlinesResponse assigns the list after construction.
        /// </summary>
        public HeadlinesData(JToken data)
        {
            Raw = data;
        }

        public IList<IHeadlineData>? Headlines { get; set; }

        public JToken Raw { get; }
    }
}
