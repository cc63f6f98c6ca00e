/*
 * Wraps one report entry, with "name" as text and "reports" as an array, each null when absent or
 * mistyped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal class OnlineReport : IOnlineReport
    {
        public OnlineReport(JObject report)
        {
            Name = report["name"]?.ToString();
            Reports = report["reports"] as JArray;
        }

        public string Name { get; }

        public JArray Reports { get; }
    }
}
