/*
 * Combines child conditions into one boolean, using And or, for any other operator, Or. The
 * constructor sorts each JSON child by key: "operand" becomes a unary condition, "leftOperand" a
 * binary one, and "conditions" a nested group. Groups can nest to any depth, and evaluation runs
 * through the children in array order with short-circuiting.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class GroupCondition : ICondition
	{
		private readonly List<ICondition> _conditions = new List<ICondition>();

		public MarketRuleOperator Operator { get; }

		public GroupCondition(JObject marketCondition)
		{
			// Without a scalar "operator", no children are read and Operator keeps its default
			// enum value.
			if (!(marketCondition["operator"] is JValue opCount))
			{
				return;
			}
			Operator = opCount.ToObject<MarketRuleOperator>();
			if (marketCondition["conditions"] is JArray marketConditions)
			{
				ProcessConditions(marketConditions);
			}
		}

		private void ProcessConditions(JArray conditions)
		{
			foreach (JToken condition in conditions)
			{
				// Keys are tested in this order, so a child with both "operand" and "leftOperand"
				// becomes unary. Children with none of the three keys are ignored.
				if (condition["operand"] != null)
				{
					ProcessUnary(condition);
				}
				else if (condition["leftOperand"] != null)
				{
					ProcessBinary(condition);
				}
				else if (condition["conditions"] != null)
				{
					ProcessGroup(condition);
				}
			}
		}

		private void ProcessUnary(JToken condition)
		{
			_conditions.Add(new UnaryCondition(condition));
		}

		private void ProcessBinary(JToken condition)
		{
			_conditions.Add(new BinaryCondition(condition));
		}

		private void ProcessGroup(JToken group)
		{
			// A nested group that is not a JSON object is dropped.
			if (group is JObject obj)
			{
				_conditions.Add(new GroupCondition(obj));
			}
		}

		public bool EvaluateCondition(ISummarizer summarizer)
		{
			foreach (ICondition condition in _conditions)
			{
				bool value = condition.EvaluateCondition(summarizer);
				// With And, the first false child ends the loop with false. With any other
				// operator, the first true child returns true. For example, under Or the children
				// [false, true, false] give true after two evaluations.
				if (Operator == MarketRuleOperator.And)
				{
					if (!value)
					{
						return false;
					}
				}
				else if (value)
				{
					return true;
				}
			}
			// When no child short-circuits, including an empty group, And yields true and any
			// other operator yields false.
			return Operator == MarketRuleOperator.And;
		}
	}
}
