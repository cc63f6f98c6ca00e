/*
 * Copies the asset class, the asset name, the relevance and the three sentiment values out of one
 * analytics score object. NewsMovAvgScores takes only the class and the name.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    class NewsAssetScores : INewsAssetScores
    {
        public NewsAssetScores(JObject asset)
        {
            AssetClass = asset["assetClass"]?.ToString();
            AssetName = asset["assetName"]?.ToString();
            // The nullable double cast turns a missing key into null instead of throwing, so an
            // absent score shows up as a null property.
            Relevance = (double?)asset["relevance"];
            SentimentNegative = (double?)asset["sentimentNegative"];
            SentimentNeutral = (double?)asset["sentimentNeutral"];
            SentimentPositive = (double?)asset["sentimentPositive"];

        }
        public string AssetClass { get; }
        public string AssetName { get; }
        public double? Relevance { get; }
        public double? SentimentNegative { get; }
        public double? SentimentNeutral { get; }
        public double? SentimentPositive { get; }
    }

    class NewsMovAvgScores : INewsMovAvgScores
    {
        public NewsMovAvgScores(JObject asset)
        {
            AssetClass = asset["assetClass"]?.ToString();
            AssetName = asset["assetName"]?.ToString();
        }
        public string AssetClass { get; }
        public string AssetName { get; }
    }
}
