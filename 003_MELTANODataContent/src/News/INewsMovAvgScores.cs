/*
 * Holds only an asset class and an asset name.
 */
namespace MELTANO.Data.Content.News
{
	public interface INewsMovAvgScores
	{
		string AssetClass { get; }
		string AssetName { get; }
	}
	
}
