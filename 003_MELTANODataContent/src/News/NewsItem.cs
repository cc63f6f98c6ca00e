/*
 * Base for parsed news items: it holds the raw JSON and pulls languages, subject codes, prefixed
 * codes and sources from fixed paths under "newsItem.contentMeta". A subclass sets Raw and
 * SourceDetailsNode first, then calls these getters and stores their results in its own
 * properties.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal class NewsItem
    {
        public JObject Raw { get; set; }

        public IList<string> Subjects { get; set; }

        public IList<string> RICCodes { get; set; }

        public string SourceDetailsNode { get; set; }

        /// <summary>
        /// Each getter returns a new list, which is empty when the path is missing or is not an
        /// array. An element that lacks the key adds a null entry.
        /// </summary>
        public List<string> GetLanguages()
        {
            List<string> value = new List<string>();
            if (Raw.SelectToken("newsItem.contentMeta.language") is JArray jarray)
            {
                foreach (JToken token in jarray)
                    value.Add(token["_tag"]?.ToString());
            }
            return value;
        }

        public List<string> GetSubjects()
        {
            List<string> value = new List<string>();
            if (Raw.SelectToken("newsItem.contentMeta.subject") is JArray jarray)
            {
                foreach (JToken token in jarray)
                    value.Add(token["_qcode"]?.ToString());
            }
            return value;
        }

        /// <summary>
        /// Reads the Subjects property, not Raw, so Subjects must be assigned first. For example,
        /// "R:ABC.X" yields "ABC.X", and entries without the prefix are dropped.
        /// </summary>
        public List<string> GetRICCodes()
        {
            List<string> value = new List<string>();
            if (Subjects != null)
            {
                foreach (string val in Subjects.Where(x => x != null && x.StartsWith("R:")))
                    value.Add(val.Substring(2));
            }
            return value;
        }

        public List<string> GetSources()
        {
            List<string> value = new List<string>();
            if (Raw.SelectToken("newsItem.contentMeta.infoSource") is JArray jarray)
            {
                foreach (JToken token in jarray)
                {
                    string role = token["_role"]?.ToString();

                    // This is a case-sensitive substring test; entries whose role lacks ":source"
                    // are skipped.
                    if (role != null && role.Contains(":source"))
                        value.Add(token[SourceDetailsNode]?.ToString());
                }
            }

            return value;
        }
    }
}
