/*
 * Builds a read-only view of one news headline from its JSON object by reading fixed paths under
 * newsItem.contentMeta and newsItem.itemMeta. The constructor stores the raw object, then fills
 * each property through path lookups and helper calls. Inherited helpers from NewsItem supply
 * sources, languages, subjects and RIC codes. GetCreators keeps only the creator entries whose
 * role marks them as a source.
 */
using System;
using System.Collections.Generic;

using MELTANO.Data.Core;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /* 
      REST API NewsItem Headline Data Model
 
      newsItem: {
        contentMeta: {
          creator: [{
            _qcode: "RST_SSD",
            _role: "cpnat:source",
            name: [...],
            description: [...],
            ...
          }],
          subject: [...],
          language: [...],
          urgency: {
            $: 1
          }
        },
        itemMeta: {
          title: [{
            $: "Cr...",
            ...
          }],
          firstCreated: {
            $: "2024-08-28T21:21:21.000Z"
            ...
          },
          versionCreated: {
            $: "2024-08-28T21:21:21.000Z"
          }
        }
      }
    */
    internal class HeadlineData : NewsItem, IHeadlineData
    {
        public HeadlineData(JObject headline)
        {
            // SourceDetailsNode and Raw are set before any Get call runs, because GetCreators
            // reads Raw and would find nothing if Raw were assigned later.
            SourceDetailsNode = "_qcode";
            Raw = headline;
            StoryId = headline["storyId"]?.ToString();
            HeadlineTitle = headline.SelectToken("newsItem.itemMeta.title[0].$")?.ToString();
            Creators = GetCreators();
            Sources = GetSources();
            Languages = GetLanguages();
            Subjects = GetSubjects();
            RICCodes = GetRICCodes();

            // Only an urgency value of exactly 1 marks the headline as Hot. Any other value, or a
            // missing node, leaves Urgency at its default enum value.
            if (headline.SelectToken("newsItem.contentMeta.urgency.$") is JValue urgency && urgency.Value<int>() == 1)
            {
                Urgency = NewsUrgencyType.Hot;
            }

            // When the timestamp is missing or does not parse, CreationDate keeps
            // default(DateTime), which is 0001-01-01 00:00:00. UpdateDate below follows the same
            // rule.
            if (Session.TryParseDateTimeFromToken(headline.SelectToken("newsItem.itemMeta.firstCreated.$"), out DateTime creationDate))
            {
                CreationDate = creationDate;
            }

            if (Session.TryParseDateTimeFromToken(headline.SelectToken("newsItem.itemMeta.versionCreated.$"), out DateTime updateDate))
            {
                UpdateDate = updateDate;
            }
        }

        public string? HeadlineTitle { get; }

        public string? StoryId { get; }

        public IList<string>? Creators { get; }

        public IList<string>? Sources { get; }

        public IList<string>? Languages { get; }

        public NewsUrgencyType Urgency { get; }

        public DateTime CreationDate { get; }

        public DateTime UpdateDate { get; }

        /// <summary>
        /// Returns an empty list, never null, when there is no creator array. For a role such as
        /// "cpnat:source", which contains ":source", it adds that entry's _qcode text, which is
        /// null when the entry has no _qcode.
        /// </summary>
        private List<string>? GetCreators()
        {
            List<string>? creators = new();
            if (Raw.SelectToken("newsItem.contentMeta.creator") is JArray jCreators)
            {
                foreach (JToken creator in jCreators)
                {
                    string? role = creator["_role"]?.ToString();
                    if (role != null && role.Contains(":source"))
                    {
                        creators.Add(creator["_qcode"]?.ToString()!);
                    }
                }
            }

            return creators;
        }
    }
}
