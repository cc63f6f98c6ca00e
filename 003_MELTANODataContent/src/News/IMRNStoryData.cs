/*
 * A news story item that adds story text, message type and urgency to INewsItem.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IMRNStoryData : INewsItem
	{
		string NewsStory { get; }

		MachineReadableNews.NewsStoryType MsgType { get; }

		NewsUrgencyType Urgency { get; }
	}
}
