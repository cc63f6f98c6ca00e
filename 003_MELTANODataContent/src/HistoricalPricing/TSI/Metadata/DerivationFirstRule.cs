/*
 * Returns the first non-null value of a field, scanning the set from index 0, or null if none is
 * found.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class DerivationFirstRule : IDerivationRule
	{
		private readonly string _source;

		public string Operation => "SummOpFirst";

		public string Source => _source;

		public DerivationFirstRule(string source)
		{
			_source = source;
		}

		public JValue FindValueInSet(IList<ITSTable> set, string field)
		{
			for (int i = 0; i < set.Count; i++)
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
