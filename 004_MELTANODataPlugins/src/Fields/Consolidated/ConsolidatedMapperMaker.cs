/*
 * Turns one mapping definition into a mapper. A string names a field to copy as is, an object
 * gives a field plus an integer offset that defaults to 0, and any other token type yields null.
 * For example, {"field": "X", "offset": 1} reads X and adds 1 to integer values.
 */
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal static class ConsolidatedMapperMaker
    { 
        public static IFieldMapper MakeMapper(JToken definition)
        {
            if (definition.Type == JTokenType.String)
            {
                return new ConsolidatedBasicMapper(definition.Value<string>());
            }
            else if (definition.Type == JTokenType.Object)
            {
                var field = definition["field"]?.Value<string>();
                var offset = definition["offset"] != null ? definition["offset"].Value<int>() : 0;
                return new ConsolidatedEnumMapper(field, offset);
            }
            return null;
        }
    }
}
