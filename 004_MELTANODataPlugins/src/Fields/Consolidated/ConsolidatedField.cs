/*
 * Computes one output field from its rule set. Refresh picks the first rule that matches the
 * current image and remembers it, and Update reuses that remembered rule without matching again.
 * Until Refresh has run, or when no rule matched, Update writes nothing. A null value from the
 * rule leaves the output object without that field instead of writing a JSON null.
 */
using MELTANO.Data.Plugins.Core.Interfaces.Fields;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal class ConsolidatedField
    {
        private readonly string _field;
        private readonly ConsolidatedRules _rules;
        private ConsolidatedRule _active;

        public ConsolidatedField(string field, ConsolidatedRules rules)
        {
            _field = field;
            _rules = rules;
            _active = null;
        }

        public HashSet<string> Fields(HashSet<string> acc)
        {
            acc.UnionWith(_rules.Fields);
            return acc;
        }

        public JObject Refresh(JObject acc, JToken image)
        {
            _active = Find(image);
            var value = _active?.Refresh(image);
            if (value != null)
            {
                acc[_field] = JToken.FromObject(value);
            }
            return acc;
        }

        public JObject Update(JObject acc, JToken image, JToken delta)
        {
            var value = _active?.Update(image, delta);
            if (value != null)
            {
                acc[_field] = JToken.FromObject(value);
            }
            return acc;
        }

       
        private ConsolidatedRule Find(JToken image)
        {
            return _rules.Rules.FirstOrDefault(rule => rule.Match(image));
        }
    }
}
