using System;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top News Headlines node.
    /// </summary>
    public interface ITopNewsHeadlinesNode
    {
        /// <summary>
        /// Story headline.
        /// </summary>
        string Text { get; }

        /// <summary>
        /// Story text snippet.
        /// </summary>
        string Snippet { get; }

        /// <summary>
        /// Image ID.
        /// </summary>
        string ImageId { get; }

        /// <summary>
        /// Story timestamp.
        /// </summary>
        DateTime VersionCreated { get; }

        /// <summary>
        /// Story ID for requesting full news story.
        /// </summary>
        string StoryId { get; }
    }
}
