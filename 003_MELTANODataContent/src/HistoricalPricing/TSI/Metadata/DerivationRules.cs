/*
 * Builds two lookup tables of derivation rules, interday and intraday, from the
 * "DerivationRules.Interday" and "DerivationRules.Intraday" arrays of a global rules object. Each
 * table maps a summarized fact name to the ordered list of rules that derive it, each rule
 * carrying its source fact. TryGetRules picks a table by flag and looks up the list for a fact.
 * ParseRules must run first, or every lookup fails.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class DerivationRules : IDerivationRules
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly IDictionary<string, IList<IDerivationRule>> _interdayRules = new Dictionary<string, IList<IDerivationRule>>();

		private readonly IDictionary<string, IList<IDerivationRule>> _intradayRules = new Dictionary<string, IList<IDerivationRule>>();

		/// <summary>
		/// Returns false if either array is missing. Interday is parsed first, so it can already be
		/// filled when intraday fails. The dictionaries are never cleared, so calling this twice
		/// appends duplicate rules.
		/// </summary>
		public bool ParseRules(JObject globalRules)
		{
			string desired = "DerivationRules.Interday";
			if (globalRules.SelectToken(desired) is JArray inter)
			{
				ParseRules(_interdayRules, inter);
			}
			else
			{
				logger.Error($"Failed to extract '{desired}' stanza\n{globalRules}");
				return false;
			}
			desired = "DerivationRules.Intraday";
			if (globalRules.SelectToken(desired) is JArray intra)
			{
				ParseRules(_intradayRules, intra);
			}
			else
			{
				logger.Error($"Failed to extract '{desired}' stanza\n{globalRules}");
				return false;
			}
			return true;
		}

		/// <summary>
		/// The flag picks the table. The out list is null when the fact has no rules.
		/// </summary>
		public bool TryGetRules(bool isInterday, string key, out IList<IDerivationRule> rules)
		{
			return (isInterday ? _interdayRules : _intradayRules).TryGetValue(key, out rules);
		}

		/// <summary>
		/// Entries missing any of "operation", "source_fact" or "summarized_fact" as scalars are
		/// skipped silently.
		/// </summary>
		private static void ParseRules(IDictionary<string, IList<IDerivationRule>> rules, JArray ruleContents)
		{
			foreach (JToken ruleContent in ruleContents)
			{
				if (!(ruleContent["operation"] is JValue opCount))
				{
					continue;
				}
				if (!(ruleContent["source_fact"] is JValue srcCount))
				{
					continue;
				}
				if (!(ruleContent["summarized_fact"] is JValue summCount))
				{
					continue;
				}
				IDerivationRule derivationRule;
				// Both the "SummOp" and "SumOp" spellings map to the same rule class.
				switch (opCount.ToString())
				{
				case "SummOpFirst":
				case "SumOpFirst":
					derivationRule = new DerivationFirstRule(srcCount.ToString());
					break;
				case "SummOpLast":
				case "SumOpLast":
					derivationRule = new DerivationLastRule(srcCount.ToString());
					break;
				case "SummOpMin":
				case "SumOpMin":
					derivationRule = new DerivationMinRule(srcCount.ToString());
					break;
				case "SummOpMax":
				case "SumOpMax":
					derivationRule = new DerivationMaxRule(srcCount.ToString());
					break;
				case "SummOpSum":
				case "SumOpSum":
					derivationRule = new DerivationSumRule(srcCount.ToString());
					break;
				case "SummOpCount":
				case "SumOpCount":
					derivationRule = new DerivationCountRule(srcCount.ToString());
					break;
				default:
					// An unknown operation is logged and its entry is dropped without stopping the
					// loop.
					logger.Warn($"Unknown operation: {opCount} found in rule: {ruleContent}. Ignoring");
					continue;
				}
				// Several rules for the same summarized fact accumulate in array order under one
				// key.
				if (!rules.TryGetValue(summCount.ToString(), out var list))
				{
					list = new List<IDerivationRule>();
					rules.Add(summCount.ToString(), list);
				}
				list.Add(derivationRule);
			}
		}
	}
}
