/*
 * Derives a count for a field from a set of tables and returns it as a long JValue, or null when
 * the count is not positive.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class DerivationCountRule : IDerivationRule
	{
		private readonly string _source;

		public string Operation => "SummOpCount";

		public string Source => _source;

		public DerivationCountRule(string source)
		{
			_source = source;
		}

		public JValue FindValueInSet(IList<ITSTable> set, string field)
		{
			int count = 0;
			for (int index = 0; index < set.Count; index++)
			{
				if (set[index].TryGetField(field, out var value))
				{
					// When the set has more than one table, the first table's value seeds the
					// count and each later table holding the field adds one. For example, values
					// 5, x, y give 5+2=7. A lone table just counts as 1. A JSON null seed becomes
					// 0.
					if (set.Count > 1 && index == 0)
					{
						count = value.ToObject<int?>() ?? 0;
					}
					else
					{
						count++;
					}
				}
			}
			// A zero or negative result, including a set with no table holding the field, yields
			// null.
			if (count <= 0)
			{
				return null;
			}
			return new JValue((long)count);
		}
	}
}
