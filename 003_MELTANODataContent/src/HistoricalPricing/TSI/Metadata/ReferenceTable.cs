using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    /// <summary>The <see cref="ReferenceTable"/> class.</summary>
    internal class ReferenceTable
    {
        #region Fields

        /// <summary>
        /// Maps a raw exchange value (or "position_token") to a qualifier name that is looked up in
        /// the metadata qualifiers.
        /// </summary>
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>();

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="ReferenceTable"/> class.</summary>
        /// <param name="map">The <see cref="JObject"/>.</param>
        public ReferenceTable(JObject map)
        {
            if (map != null)
            {
                SetMap(map);
            }
        }
        #endregion

        #region Methods

        private void SetMap(JObject map)
        {
            foreach (var keyValue in map)
            {
                // The first occurrence of a key wins. Nested objects and arrays are skipped, so
                // only scalar entries become mappings.
                if (!_map.ContainsKey(keyValue.Key))
                {
                    if (keyValue.Value is JValue jValue)
                    {
                        _map[keyValue.Key] = jValue.ToString();
                    }
                }
            }
        }

        /// <summary>Tries the get value.</summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns>Returns false if operation failed.</returns>
        public bool TryGetValue(string key, out string value)
        {
            return _map.TryGetValue(key, out value);
        }
        #endregion
    }
}
