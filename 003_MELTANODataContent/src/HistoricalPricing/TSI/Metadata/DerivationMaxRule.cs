/*
 * Derives the largest non-null value of a field across a set of tables, as a double JValue, or
 * null when no table holds a value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class DerivationMaxRule : IDerivationRule
	{
		private readonly string _source;

		public string Operation => "SummOpMax";

		public string Source => _source;

		public DerivationMaxRule(string source)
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
						// Each value is converted with ToObject<double>, so integer inputs give a
						// double result. For example, 3 and 7.5 give 7.5.
						res = value.ToObject<double>();
					}
					else
					{
						res = Math.Max(res.Value, value.ToObject<double>());
					}
				}
			}
			if (res.HasValue)
			{
				return new JValue(res);
			}
			// Reached when every table lacks the field or holds JSON null.
			return null;
		}
	}
}
