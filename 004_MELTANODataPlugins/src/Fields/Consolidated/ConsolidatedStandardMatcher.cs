/*
 * Matches a JSON object against a definition object, whose property names are also the fields the
 * match needs.
 */
using System.Collections.Generic;
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated;

internal class ConsolidatedStandardMatcher : IFieldMatcher
{
    private readonly JObject _definition;
    
    internal ConsolidatedStandardMatcher(JToken definition)
    {
        // A non-object definition becomes empty, so it needs no fields and matches any JObject
        // image.
        this._definition = definition as JObject ?? new JObject();
    }
    
    public HashSet<string> Fields(HashSet<string> acc)
    {
        foreach (var property in this._definition.Properties())
        {
            acc.Add(property.Name);
        }

        return acc;
    }
    
    public bool Match(JToken? image)
    {
        if (image is not JObject imageObj)
        {
            return false;
        }

        foreach (var property in _definition.Properties())
        {
            var imageValue = imageObj[property.Name];
            var targetValue = property.Value.ToObject<object>();
            // Values are compared as CLR objects, so an image value 5 does not match a target 5.0,
            // since a long never equals a double.
            if (imageValue == null || !Equals(imageValue.ToObject<object>(), targetValue))
            {
                return false;
            }
        }

        return true;
    }
}
