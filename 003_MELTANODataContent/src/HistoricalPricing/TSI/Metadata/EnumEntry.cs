using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class EnumEntry : IEnumEntry
	{
		private readonly Dictionary<int, string> _dict = new Dictionary<int, string>();

		/// <summary>
		/// Keys and display texts come from parallel arrays; if either array is missing, the entry
		/// stays empty.
		/// </summary>
		public EnumEntry(JToken element)
		{
			if (!(element.SelectToken("Elements.VALUE.Data.Data") is JArray keys) || !(element.SelectToken("Elements.DISPLAY.Data.Data") is JArray values))
			{
				return;
			}
			ProcessElement(keys, values);
		}

		/// <summary>
		/// Try to retrieve value from key if avaible. Otherwise returns null.
		/// </summary>
		/// <param name="key">Key to find value described based on documentation.</param>
		/// <param name="value">Value that fit key defined in documentation.</param>
		/// <returns>True if enum key include information otherwise false.</returns>
		public bool TryGetValue(int key, out string value)
		{
			return _dict.TryGetValue(key, out value);
		}

		private void ProcessElement(JArray keys, JArray values)
		{
			for (int index = 0; index < keys.Count; index++)
			{
				if (!(keys[index] is JValue key))
				{
					continue;
				}
				// A values array shorter than the keys array throws here.
				if (!(values[index] is JValue value))
				{
					continue;
				}
				int name = key.ToObject<int>();
				// For a duplicate key, the first display text is kept.
				if (!_dict.ContainsKey(name))
				{
					_dict.Add(name, value.ToString());
				}
			}
		}
	}
}
