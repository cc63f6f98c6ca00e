/*
 * Builds a list of consolidated rules from a JSON array and collects, in one set, the field names
 * those rules add.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Fields.Consolidated;

internal class ConsolidatedRules
{
    private readonly List<ConsolidatedRule>? _rules;
    private readonly HashSet<string>? _fields;
    
    public ConsolidatedRules(JToken? rulesToken)
    {
        _rules = new List<ConsolidatedRule>();
        _fields = new HashSet<string>();
        
        // Any token that is not an array, null included, leaves both collections empty.
        if (rulesToken is JArray jArray)
        {
            foreach (var rule in jArray)
            {
                var consolidatedRule = new ConsolidatedRule(rule);
                Rules.Add(consolidatedRule);
                consolidatedRule.Fields(Fields);
            }
        }
    }
    
    public List<ConsolidatedRule> Rules => _rules;
    public HashSet<string> Fields => _fields;
}
