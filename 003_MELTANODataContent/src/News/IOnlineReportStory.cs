/*
 * An online report story that adds story text, content type, creators and urgency to INewsItem.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IOnlineReportStory : INewsItem
	{
		string NewsStory { get; }
		string ContentType { get; }
		IList<string> Creators { get; }
		NewsUrgencyType Urgency { get; }
	}
}
