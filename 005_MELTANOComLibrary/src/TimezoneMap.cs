/*
 * Looks up a timezone ID for a code through the 'Library.TimezoneMapping' object in the library
 * configuration, loaded into a dictionary on first use.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.ComLibrary
{
    internal class TimezoneMap
    {
        private IDictionary<string, string> _timezonesMap;

        private IDictionary<string, string> TimezonesMap
        {
            get
            {
                // When the section is missing nothing is cached, so the load is tried again on
                // each access.
                if (_timezonesMap is null)
                {
                    if (WorkspaceConfig.LibraryConfig.SelectToken("Library.TimezoneMapping") is JObject mapping)
                    {
                        _timezonesMap = mapping.ToObject<Dictionary<string, string>>();
                    }
                }

                return _timezonesMap;
            }
        }

        public bool TryGetID(string code, out string id)
        {
            return TimezonesMap.TryGetValue(code, out id);
        }
    }
}
