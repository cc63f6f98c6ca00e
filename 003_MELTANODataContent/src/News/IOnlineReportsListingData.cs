using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports data.
    /// </summary>
    public interface IOnlineReportsListingData
    {
        /// <summary>
        /// List of online reports.
        /// </summary>
        IList<IOnlineReport> OnlineReports { get; }

        /// <summary>
        /// Raw data response.
        /// </summary>
        JToken Raw { get; }
    }
}
