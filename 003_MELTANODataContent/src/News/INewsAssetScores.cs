/*
 * Per-asset news scores; each relevance and sentiment value is nullable, so null means no score
 * was given.
 */
namespace MELTANO.Data.Content.News
{
	public interface INewsAssetScores
	{
		string AssetClass { get; }

		string AssetName { get; }

		double? Relevance { get; }

		double? SentimentNegative { get; }

		double? SentimentNeutral { get; }

		double? SentimentPositive { get; }
	}
}
