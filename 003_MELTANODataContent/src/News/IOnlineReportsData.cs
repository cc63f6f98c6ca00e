using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports data.
    /// </summary>
    public interface IOnlineReportsData
    {
        /// <summary>
        /// List of stories from the report.
        /// </summary>
        IList<IOnlineReportStory> OnlineReportStories { get; }

        /// <summary>
        /// Raw data response.
        /// </summary>
        JToken Raw { get; }
    }
}
