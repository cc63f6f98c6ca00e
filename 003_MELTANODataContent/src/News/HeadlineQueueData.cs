using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Typed view over one headline message from a queue; scalar fields are read in the constructor
    /// and list fields on first access.
    /// </summary>
    internal class HeadlineQueueData : IHeadlineQueueData
    {
        private JToken _itemMeta;
        private JToken _contentMeta;

        private IList<string> _creators;
        private IList<string> _sources;
        private IList<string> _languages;
        private IList<string> _subjects;

        /// <summary>
        /// Cached RIC codes, filled lazily by RICCodes.
        /// </summary>
        public IList<string> _ricCodes;

        /// <summary>
        /// Raw must be assigned first because every parsed value below reads from it through
        /// ItemMeta or ContentMeta.
        /// </summary>
        public HeadlineQueueData(JObject headline)
        {
            Raw = headline;

            // Missing JSON parts give null here rather than an exception.
            PubStatus = ItemMeta?.SelectToken("pubStatus._qcode")?.ToString();
            HeadlineTitle = GetHeadline();
            Urgency = ContentMeta?["urgency"]?["$"]?.Value<int>();
            // The urgency value read by the earlier line is overwritten here; both read the same
            // "urgency.$" path.
            Urgency = ContentMeta?.SelectToken("urgency.$")?.Value<int>();

            AssignCreationDate();
            AssignUpdateDate();
        }

        /// <summary>
        /// The lookup is repeated on each access while the path is absent, because a null result is
        /// never cached.
        /// </summary>
        private JToken ItemMeta
        {
            get
            {
                // Parse the news item meta part and keep it for reuse
                if (_itemMeta == null)
                {
                    _itemMeta = Raw.SelectToken("payload.newsItem.itemMeta");
                }

                return _itemMeta;
            }
        }

        private JToken ContentMeta
        {
            get
            {
                // Parse the news item content meta and keep it for reuse
                if (_contentMeta == null)
                {
                    _contentMeta = Raw.SelectToken("payload.newsItem.contentMeta");
                }

                return _contentMeta;
            }
        }

        /// <summary>
        /// The JSON message received from a queue via subscriber.
        /// </summary>
        public JObject Raw { get; }

        /// <summary>
        /// The news headline status (usable, withdrawn, or embargo). This value helps to determine whether a Headline FeedRecord should be processed or ignored.
        /// </summary>
        public string PubStatus { get; }

        /// <summary>
        /// The news headline’s title.
        /// </summary>
        public string HeadlineTitle { get; }

        /// <summary>
        /// The creation date of the Headline FeedRecord.
        /// </summary>
        public DateTime CreationDate { get; private set; }

        /// <summary>
        /// The last update date of the Headline FeedRecord (create and update date are the same if the record has just been created).
        /// </summary>
        public DateTime UpdateDate { get; private set; }

        /// <summary>
        /// The item urgency (1 = most urgent, 5= least urgent).
        /// </summary>
        public int? Urgency { get; }

        /// <summary>
        /// A list of the item creator’s code (from 3 to 5 alpha characters)
        /// </summary>
        public IList<string> Creators
        {
            // The cache only takes effect once a creator array exists; without one, GetCreators
            // runs again on each access and returns null.
            get
            {
                // Parse all creators codes once and keep thems for reuse
                if (_creators == null)
                {
                    _creators = GetCreators();
                }

                return _creators;
            }
        }

        /// <summary>
        /// A list of the item source’s codes.
        /// </summary>
        public IList<string> Sources
        {
            get
            {
                // Parse all sources codes once and keep them once
                if (_sources == null)
                {
                    _sources = GetSources();
                }

                return _sources;
            }
        }

        /// <summary>
        /// A list of the languages' code.
        /// </summary>
        public IList<string> Languages
        {
            get
            {
                // Parse all languages codes once and keep them once
                if (_languages == null)
                {
                    _languages = GetLanguages();
                }

                return _languages;
            }
        }

        /// <summary>
        /// A list of the news subjectsâ€™ codes (as defined in the NewsCodes taxonomy).
        /// </summary>
        public IList<string> Subjects
        {
            get
            {
                // Parse all subjects codes once and keep them once
                if (_subjects == null)
                {
                    _subjects = GetSubjects();
                }

                return _subjects;
            }
        }

        /// <summary>
        /// The Reuters Instrument Codes (RIC) associated to this headline.
        /// </summary>
        public IList<string> RICCodes
        {
            get
            {
                // Parse all ric codes once and keep them once
                if (_ricCodes == null)
                {
                    _ricCodes = GetRICCodes();
                }

                return _ricCodes;
            }
        }

        /// <summary>
        /// Parse the headline title information from Json and returns it.
        /// </summary>
        /// <returns>The headline title string</returns>
        private string GetHeadline()
        {
            // Only the first entry of the headline array is used; a missing, non-array or empty
            // value gives a null title.
            var headlineArray = ContentMeta?["headline"] as JArray;
            if (headlineArray?.Count > 0)
            {
                var headerToken = headlineArray[0]["$"];
                if (headerToken != null)
                {
                    return headerToken.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Parse the creator information from Json and returns it.
        /// </summary>
        /// <returns>The list of creators codes(as defined in the IPTC NewsCodes taxonomy)</returns>
        private List<string> GetCreators()
        {
            // Null rather than an empty list means the message has no creator array.
            List<string> result = null;
            var content = ContentMeta?["creator"] as JArray;
            if (content != null)
            {
                result = [];

                foreach (var item in content)
                {
                    // Only entries whose role contains ":source" are kept; an entry without a
                    // _qcode adds a null item.
                    if (item["_role"]?.ToString()?.Contains(":source") == true)
                    {
                        result.Add(item["_qcode"]?.ToString());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parse the information source from Json and returns it.
        /// </summary>
        /// <returns>The list of sources codes (as defined in the IPTC NewsCodes taxonomy).</returns>
        private List<string> GetSources()
        {
            List<string> result = null;
            // Same rule as creators: null when no infoSource array exists, and only roles
            // containing ":source" are kept.
            var content = ContentMeta?["infoSource"] as JArray;
            if (content != null)
            {
                result = new();

                foreach (var item in content)
                {
                    if (item["_role"]?.ToString()?.Contains(":source") == true)
                    {
                        result.Add(item["_qcode"]?.ToString());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parse languages information from Json and returns it.
        /// </summary>
        /// <returns>The list of the languages' code described in ISO 639-1.</returns>
        private List<string> GetLanguages()
        {
            List<string> result = null;
            // Every entry is taken without filtering, so an entry missing _tag adds a null item.
            var content = ContentMeta?["language"] as JArray;
            if (content != null)
            {
                result = new();

                foreach (var item in content)
                {
                    result.Add(item["_tag"]?.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Parse subjects information from Json and returns it.
        /// </summary>
        /// <returns>The list of the news subjectsâ€™ codes.</returns>
        private List<string> GetSubjects()
        {
            List<string> result = null;
            // All subject codes are kept as they are, including the "R:"-prefixed ones that
            // RICCodes extracts.
            var content = ContentMeta?["subject"] as JArray;
            if (content != null)
            {
                result = new();

                foreach (var item in content)
                {
                    result.Add(item["_qcode"]?.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Parse Reuters Instrument Codes (RIC) information from Json and returns it.
        /// </summary>
        /// <returns>The list of the ric codes</returns>
        private List<string> GetRICCodes()
        {
            // Unlike the other lists, this one is never null; it is empty when there are no
            // subjects.
            List<string> result = new();
            // RICCodes does not exist in Json data, they are part of Subjects information.
            // They all start with R:
            if (Subjects != null)
            {
                // Nulls are skipped and the "R:" prefix is stripped, so "R:ABC.N" becomes "ABC.N".
                foreach (var subject in Subjects.Where(x => x != null && x.StartsWith("R:")))
                {
                    result.Add(subject.Substring(2));
                }
            }

            return result;
        }

        private void AssignCreationDate()
        {
            // When the date is missing or cannot be parsed, CreationDate stays at
            // DateTime.MinValue.
            if (Session.TryParseDateTimeFromToken(ItemMeta?.SelectToken("firstCreated.$"), out DateTime parsed)) CreationDate = parsed;
        }

        private void AssignUpdateDate()
        {
            // When versionCreated is missing or cannot be parsed, UpdateDate stays at
            // DateTime.MinValue.
            if (Session.TryParseDateTimeFromToken(ItemMeta?.SelectToken("versionCreated.$"), out DateTime parsed)) UpdateDate = parsed;
        }
    }
}
