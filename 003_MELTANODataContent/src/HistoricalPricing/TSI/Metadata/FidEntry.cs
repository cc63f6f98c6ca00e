/*
 * Immutable field metadata; IsEnum holds when the type code is 14, and only then does TryGetValue
 * resolve a numeric id to text through the shared Rules.FidDictionary.
 */
namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class FidEntry : IFidEntry
	{
		public FidEntry(int fid, string name, int type)
		{
			Fid = fid;
			Name = name;
			Type = type;
		}

		public int Fid { get; }
		public string Name { get; }
		public int Type { get; }
		public bool IsEnum => Type == 14;

		public bool TryGetValue(int id, out string value)
		{
			if (IsEnum)
			{
				return Rules.FidDictionary.TryGetEnum(Fid, id, out value);
			}
			value = null;
			return false;
		}

		public override string ToString() => $"(Fid: [{Fid}] Type: [{Type}] IsEnum: [{IsEnum}])";
	}
}
