using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Core.Interfaces.Fields
{
    /// <summary>
    /// Standard matcher interface.
    /// Field matcher contains matching rules and a list of required fields which are required to apply the rules
    /// </summary>
    public interface IFieldMatcher
    {
        /// <summary>
        /// Appends the required MELTANO fields to a given list
        /// </summary>
        /// <param name="acc">The set the required fields are added to</param>
        /// <returns>The same set, with the required fields added</returns>
        HashSet<string> Fields(HashSet<string> acc);

        /// <summary>
        /// Determines whether a JToken matches the rule definition
        /// </summary>
        /// <param name="image">An image content to match</param>
        /// <returns>true if a supplied image matches and false otherwise</returns>
        bool Match(JToken image);
    }
}
