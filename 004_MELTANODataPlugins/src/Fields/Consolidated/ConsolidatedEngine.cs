/*
 * Holds the consolidated rule sets, one per output field name taken from the mappings object, and
 * hands out a processor restricted to the fields a caller asks for. Request also records the rule
 * names it selected in FilteredRules, so that value reflects only the most recent call.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NLog;
using MELTANO.Data.Plugins.Core.Fields.Interfaces;

namespace MELTANO.Data.Plugins.Fields.Consolidated
{
    internal class ConsolidatedEngine : IFieldEngine
    {
        private readonly Dictionary<string, ConsolidatedRules> _rules;
        private IEnumerable<string> _filteredRules { get; set; }

        internal Dictionary<string, ConsolidatedRules> Rules { get { return _rules; } }
        public IEnumerable<string> FilteredRules { get { return _filteredRules; } }
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ConsolidatedEngine(JToken mappings)
        {
            _rules = new Dictionary<string, ConsolidatedRules>();
            // Any token that is not a JSON object, including null, leaves the engine with no
            // rules, so every processor it makes computes nothing.
            if (mappings is JObject jsonObject)
            {
                foreach (var mapping in jsonObject.Properties())
                {
                    _logger.Trace($"Creating rule named {mapping.Name}:{mapping.Value}");
                    _rules[mapping.Name] = new ConsolidatedRules(mapping.Value);
                }
            }
        }

        public IFieldProcessor Request(IEnumerable<string> userRequestedFields = null)
        {
            // With no requested names every rule is used, and the processor gets the same empty or
            // null list, which leaves its output unfiltered.
            if (userRequestedFields == null || !userRequestedFields.Any())
            {
                _filteredRules = _rules.Keys;
                _logger.Info($"No specific fields requested, returning all consolidated fields found in json: {_rules}");
                return new ConsolidatedProcessor(_rules, userRequestedFields);
            }

            // Only rules whose key is among the requested names are kept; requested names without
            // a rule still limit what the processor returns.
            var filteredRules = _rules
                .Where(kvp => userRequestedFields.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            _filteredRules = filteredRules.Keys;

            _logger.Info($"Creating a processor using the following rules set: {filteredRules}");


            return new ConsolidatedProcessor(filteredRules, userRequestedFields);
        }
    }
}
