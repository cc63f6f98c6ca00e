/*
 * Derives the sum of a field's non-null values across a set of tables, as a double JValue, or null
 * when no table holds a value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class DerivationSumRule : IDerivationRule
	{
		private readonly string _source;

		public string Operation => "SummOpSum";

		public string Source => _source;

		public DerivationSumRule(string source)
		{
			_source = source;
		}

		public JValue FindValueInSet(IList<ITSTable> set, string field)
		{
			double? res = null;
			for (int index = 0; index < set.Count; index++)
			{
				if (set[index].TryGetField(field, out var value) && value.Type != JTokenType.Null)
				{
					if (!res.HasValue)
					{
						// The first value found starts the total, so an all-null set stays null
						// rather than becoming 0.
						res = value.ToObject<double>();
					}
					else
					{
						// The total is always set here, because this branch runs only when res has
						// a value. The step therefore reduces to res + addend; for example, 2,
						// null and 3.5 give 5.5.
						double? total = res;
						double addend = value.ToObject<double>();
						res = ((!total.HasValue) ? new double?() : new double?(total.GetValueOrDefault() + addend));
					}
				}
			}
			if (res.HasValue)
			{
				return new JValue(res);
			}
			return null;
		}
	}
}
