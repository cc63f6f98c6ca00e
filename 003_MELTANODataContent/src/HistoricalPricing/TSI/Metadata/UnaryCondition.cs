/*
 * Tests only whether an operand resolves to a value against the summarizer: an operator with
 * underlying value 0 means "present", and any other value means "absent".
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class UnaryCondition : ICondition
	{
		public IFidValue Operand { get; }

		public MarketRuleOperator Operator { get; }

		public UnaryCondition(JToken condition)
		{
			if (condition is JObject obj && obj["conditionOperator"] is JValue opCount)
			{
				Operator = opCount.ToObject<MarketRuleOperator>();
				if (obj["operand"] is JObject count)
				{
					Operand = new FidValue(count);
				}
			}
		}

		public bool EvaluateCondition(ISummarizer summarizer)
		{
			JValue value = Operand.EvalulateValue(summarizer, false);
			// The operand's actual value is never compared. Only its null-ness decides the result.
			if (Operator != 0)
			{
				return value == null;
			}
			return value != null;
		}
	}
}
