/*
 * Loads a dictionary asynchronously and resolves field ids to entries, and enum ids within a field
 * to strings.
 */
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal interface IFidDictionary
	{
		Task LoadDictionaryAsync();
		bool TryGetValue(int fid, out IFidEntry entry);
		bool TryGetEnum(int fid, int id, out string value);
	}
}
