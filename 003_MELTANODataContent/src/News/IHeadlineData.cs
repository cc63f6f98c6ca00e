/*
 * A headline item that adds a story id, creators and urgency to INewsItem.
 */
using System.Collections.Generic;

namespace MELTANO.Data.Content.News
{
	public interface IHeadlineData : INewsItem
	{
		string StoryId { get; }

		IList<string> Creators { get; }

		NewsUrgencyType Urgency { get; }
	}
}
