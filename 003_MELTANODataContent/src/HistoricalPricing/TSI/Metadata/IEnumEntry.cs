/*
 * Resolves an integer key to its string value with a try-lookup.
 */
namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal interface IEnumEntry
	{
		bool TryGetValue(int key, out string value);
	}
}
