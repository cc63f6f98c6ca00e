/*
 * Helpers for building messages from JObjects: one copies a message with its Fields replaced, the
 * other folds several objects into one.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Core.Utilities;

public static class JObjectHelper
{
    public static JObject? ReplaceFieldsJToken(JObject message, JObject? calculatedRefreshMessage)
    {
        // The deep clone keeps the caller's message unchanged, so only the copy gets the new
        // Fields value.
        var refreshMessageClone = (JObject)message.DeepClone();
        refreshMessageClone["Fields"] = calculatedRefreshMessage;
        return refreshMessageClone;
    }
    
    public static JObject MergeListOfJObjects(IEnumerable<JObject> jObjects)
    {
        var merged = new JObject();

        foreach (var jObject in jObjects)
        {
            // Later objects overwrite earlier values for the same key, arrays are unioned, and
            // null source values are skipped.
            merged.Merge(jObject, new JsonMergeSettings()
            {
                MergeArrayHandling = MergeArrayHandling.Union,
                MergeNullValueHandling = MergeNullValueHandling.Ignore
            });
        }

        return merged;
    }
}
