/*
 * Evaluates a two-sided comparison read from a JSON condition object. The constructor reads
 * "conditionOperator", "leftOperand" and "rightOperand", and wraps each operand in a FidValue.
 * EvaluateCondition resolves both operands against an ISummarizer. If either resolved value is
 * null, the condition is false before the operator is looked at.
 */
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class BinaryCondition : ICondition
	{
		public IFidValue LeftOperand { get; }

		public IFidValue RightOperand { get; }

		public MarketRuleOperator Operator { get; }

		public BinaryCondition(JToken condition)
		{
			// If the token is not an object or has no scalar operator, nothing is set and Operator
			// keeps its default enum value.
			if (condition is JObject obj && obj["conditionOperator"] is JValue opCount)
			{
				Operator = opCount.ToObject<MarketRuleOperator>();

				if (obj["leftOperand"] is JObject leftCount)
				{
					LeftOperand = new FidValue(leftCount);
				}

				if (obj["rightOperand"] is JObject rightCount)
				{
					RightOperand = new FidValue(rightCount);
				}
			}
		}

		public bool EvaluateCondition(ISummarizer summarizer)
		{
			JValue left = LeftOperand.EvalulateValue(summarizer, false);
			if (left == null)
			{
				return false;
			}
			// The right operand is resolved only after the left one has produced a value.
			JValue right = RightOperand.EvalulateValue(summarizer, false);
			if (right == null)
			{
				return false;
			}
			switch (Operator)
			{
			case MarketRuleOperator.Equal:
				return left.Equals(right);
			case MarketRuleOperator.NotEqual:
				return !left.Equals(right);
			case MarketRuleOperator.GreaterThan:
				// Ordering comes from JValue.CompareTo on the two resolved values.
				return left.CompareTo(right) > 0;
			case MarketRuleOperator.GreaterThanOrEqualTo:
				return left.CompareTo(right) >= 0;
			case MarketRuleOperator.LessThan:
				return left.CompareTo(right) < 0;
			case MarketRuleOperator.LessThanOrEqualTo:
				return left.CompareTo(right) <= 0;
			case MarketRuleOperator.Contains:
				// Contains tests whether the left value's text contains the right value's text.
				return left.ToString(null, CultureInfo.InvariantCulture).Contains(right.ToString(null, CultureInfo.InvariantCulture));
			case MarketRuleOperator.NotContains:
				return !left.ToString(null, CultureInfo.InvariantCulture).Contains(right.ToString(null, CultureInfo.InvariantCulture));
			// Operators with no case here, such as And or Or, make the comparison false.
			default:
				return false;
			}
		}
	}
}
