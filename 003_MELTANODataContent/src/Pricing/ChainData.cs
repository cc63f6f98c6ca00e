using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Chain data
    /// </summary>
    class ChainData : IChainData
    {
        /// <summary>Constructors</summary>
        /// <param name="json"></param>
        public ChainData(JObject json)
        {
            Raw = json;
            // Null when the reply has no universe.displayName.
            DisplayName = json.SelectToken("universe.displayName")?.ToString();
            Constituents = new List<string>();
            // Constituents stays an empty list when the data.constituents entry is missing or is
            // not an array, so it is never null.
            if (json.SelectToken("data.constituents") is JArray constituents)
            {
                foreach (JToken item in constituents)
                {
                    Constituents.Add(item.ToString());
                }
            }
        }

        /// <summary>Gets the display name.</summary>
        /// <value>The display name.</value>
        public string DisplayName { get; }

        /// <summary>
        /// constituents
        /// </summary>
        public IList<string> Constituents { get; }

        /// <summary>Gets the .raw json format data Data</summary>
        public JToken Raw { get; }
    }
}
