using System.Collections.Generic;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News story data.
    /// </summary>
    public interface IStoryData : INewsItem
    {
        /// <summary>
        /// News story.
        /// </summary>
        string NewsStory { get; }

        /// <summary>
        /// News story.
        /// </summary>
        string HtmlNewsStory { get; }

        /// <summary>
        /// Story creator.
        /// </summary>
        IList<string> Creators { get; }

        /// <summary>
        /// Story urgency.
        /// </summary>
        NewsUrgencyType Urgency { get; }
    }
}
