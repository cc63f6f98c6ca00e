/*
 * Returns the last non-null value of a field, scanning the set backward from its end, or null if
 * none is found.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class DerivationLastRule : IDerivationRule
	{
		private readonly string _source;

		public string Operation => "SummOpLast";

		public string Source => _source;

		public DerivationLastRule(string source)
		{
			_source = source;
		}

		public JValue FindValueInSet(IList<ITSTable> set, string field)
		{
			for (int i = set.Count - 1; i >= 0; i--)
			{
				// Tables that lack the field or hold a JSON null are skipped. The stored JValue
				// instance itself is returned.
				if (set[i].TryGetField(field, out var value) && value.Type != JTokenType.Null)
				{
					return value;
				}
			}
			return null;
		}
	}
}
