/*
 * Picks the matcher for a rule: a present matches definition goes to the standard matcher, and a
 * missing one gives a matcher that accepts every image, which makes that rule a catch-all.
 */
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal static class ConsolidatedMatcherMaker
    {
        internal static IFieldMatcher MakeMatcher(JToken definition)
        {
            if (definition != null)
            {
                return new ConsolidatedStandardMatcher(definition);
            }
            else
            {
                return new ConsolidatedDefaultMatcher();
            }
        }
    }
}
