/*
 * ParseRules reads rules from a global JObject and reports success. TryGetRules fetches a rule
 * list by key, separately for interday and other data.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IDerivationRules
    {
        public bool ParseRules(JObject globalRules);
        public bool TryGetRules(bool isInterday, string key, out IList<IDerivationRule>? rules);
    }
}
