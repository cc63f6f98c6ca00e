/*
 * A news analytics item that adds asset scores and urgency to INewsItem.
 */
using System.Collections.Generic;

namespace MELTANO.Data.Content.News
{
	public interface IMRNAnalyticsData : INewsItem
	{
		IList<INewsAssetScores> Scores { get; }

		NewsUrgencyType Urgency { get; }
	}
}
