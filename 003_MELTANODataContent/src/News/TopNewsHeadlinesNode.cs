using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// One top-news entry; each field is read once in the constructor, and missing fields give
    /// null.
    /// </summary>
    internal class TopNewsHeadlinesNode : ITopNewsHeadlinesNode
    {
        public TopNewsHeadlinesNode(JToken headline)
        {
            Text = headline["text"]?.ToString();
            Snippet = headline["snippet"]?.ToString();
            // The image id is nested under "image"; a headline without an image gives null.
            ImageId = headline["image"]?["id"]?.ToString();

            // When the date is missing or cannot be parsed, VersionCreated stays at
            // DateTime.MinValue.
            if (Session.TryParseDateTimeFromToken(headline["versionCreated"], out DateTime parsed)) VersionCreated = parsed;

            StoryId = headline["storyId"]?.ToString();
        }

        /// <summary>
        /// The headline text.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// The headline’s snippet (a beginning of the story.)
        /// </summary>
        public string Snippet { get; }

        /// <summary>
        /// The headline’s image ID.
        /// </summary>
        public string ImageId { get; }

        /// <summary>
        /// The headline’s version creation date.
        /// </summary>
        public DateTime VersionCreated { get; }

        /// <summary>
        /// The headline’s node id.
        /// </summary>
        public string StoryId { get; }
    }
}
