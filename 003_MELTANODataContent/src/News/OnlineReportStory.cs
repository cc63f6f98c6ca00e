/*
 * Builds a story from one online-report entry, filling the base NewsItem state and then its own
 * read-only fields from fixed JSON paths. The body comes from the first inline XML block or from
 * the first paragraph, depending on the full-content flag.
 */
using System;
using System.Collections.Generic;

using MELTANO.Data.Core;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal class OnlineReportStory : NewsItem, IOnlineReportStory, INewsItem
    {
        public OnlineReportStory(JObject story, bool fullContent)
        {
            // Set before the getters run, so the base GetSources reads each source's "_literal"
            // value.
            SourceDetailsNode = "_literal";
            Raw = story;

            if (fullContent)
            {
                // If the first inline entry is missing or is not an object, ContentType and
                // NewsStory stay null.
                if (story.SelectToken("newsItem.contentSet.inlineXML[0]") is JObject inlineXml)
                {
                    ContentType = inlineXml["_contenttype"]?.ToString();
                    NewsStory = inlineXml["$"]?.ToString();
                }
            }
            else
            {
                NewsStory = story.SelectToken("newsItem.firstParagraph")?.ToString();
            }

            HeadlineTitle = story.SelectToken("newsItem.contentMeta.headline[0].$")?.ToString();

            Creators = GetCreators();
            Sources = GetSources();
            Languages = GetLanguages();
            // Subjects is filled before RICCodes because GetRICCodes filters the Subjects
            // property.
            Subjects = GetSubjects();
            RICCodes = GetRICCodes();

            JToken urgency = story.SelectToken("newsItem.contentMeta.urgency.$");
            // Only an urgency of 1 gives 1; values such as 3 or 0, or a missing token, give 0.
            Urgency = (NewsUrgencyType)(urgency != null && urgency.Value<int>() == 1 ? 1 : 0);

            // When a date is missing or fails to parse, the property keeps DateTime's default.
            if (Session.TryParseDateTimeFromToken(story.SelectToken("newsItem.itemMeta.firstCreated.$"), out DateTime parsedDate))
            {
                CreationDate = parsedDate;
            }

            if (Session.TryParseDateTimeFromToken(story.SelectToken("newsItem.itemMeta.versionCreated.$"), out DateTime parsedUpdatedDate))
            {
                UpdateDate = parsedUpdatedDate;
            }
        }

        public string NewsStory { get; }

        public string ContentType { get; }

        public string HeadlineTitle { get; }

        public IList<string> Creators { get; }

        public IList<string> Sources { get; }

        public IList<string> Languages { get; }

        public NewsUrgencyType Urgency { get; }

        public DateTime CreationDate { get; }

        public DateTime UpdateDate { get; }

        private List<string> GetCreators()
        {
            List<string> creators = new List<string>();
            JToken provider = Raw.SelectToken("newsItem.itemMeta.provider._literal");
            if (provider != null)
            {
                creators.Add(provider.ToString());
            }
            return creators;
        }
    }
}
