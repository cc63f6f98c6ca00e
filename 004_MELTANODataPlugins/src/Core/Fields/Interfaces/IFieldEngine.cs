using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Core.Fields.Interfaces
{
    /// <summary>
    /// Rule-engine fields plugin
    /// </summary>
    public interface IFieldEngine
    {
        /// <summary>
        /// Prepares a request for possible rule-engine fields derivation
        /// </summary>
        /// <param name="userRequestedFields">The user-requested fields</param>
        /// <returns>Field processor for possible rule-engine field derivation</returns>
        IFieldProcessor Request(IEnumerable<string>? userRequestedFields = null);

        /// <summary>
        /// A collection of filtered rules
        /// </summary>
        IEnumerable<string> FilteredRules { get; }
    }
}
