/*
 * Matcher used when a rule has no matches definition: it accepts every image and adds no names to
 * the field set it is given.
 */
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal class ConsolidatedDefaultMatcher : IFieldMatcher
    {
        public HashSet<string> Fields(HashSet<string> acc)
        {
            return acc;
        }

        public bool Match(JToken image)
        {
            return true;
        }
    }
}
