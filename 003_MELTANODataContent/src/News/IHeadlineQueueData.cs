/*
 * An internal queue headline item, with urgency as a nullable int instead of NewsUrgencyType.
 */
namespace MELTANO.Data.Content.News
{
	internal interface IHeadlineQueueData : INewsItem
	{
		string PubStatus { get; }

		int? Urgency { get; }
	}
}
