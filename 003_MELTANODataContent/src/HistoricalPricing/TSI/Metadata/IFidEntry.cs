/*
 * One field-id entry with a name, an integer type and an enum flag, plus an enum value lookup.
 */
namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal interface IFidEntry
	{
		int Fid { get; }
		string Name { get; }
		int Type { get; }
		bool IsEnum { get; }
		bool TryGetValue(int id, out string value);
	}
}
