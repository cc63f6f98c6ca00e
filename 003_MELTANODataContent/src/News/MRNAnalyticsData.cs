/*
 * Turns one decoded news analytics message into typed properties, reading every field from the
 * JSON object once, in the constructor. Headline, provider, language and subjects come from paths
 * under newsItem, and RIC codes are derived from the subjects. Asset scores come from the
 * analytics.analyticsScores array, with each entry wrapped in a NewsAssetScores.
 */
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Content.News
{
    class MRNAnalyticsData : IMRNAnalyticsData
    {
        public MRNAnalyticsData(JObject mrnEvent)
        {
            Raw = mrnEvent;

            // A missing path gives null instead of throwing. Sources and Languages below each hold
            // one element, and that element is null when its field is absent.
            this.HeadlineTitle = Raw.SelectToken("newsItem.headline")?.ToString();

            //Sources
            Sources = new List<string>() { Raw.SelectToken("newsItem.provider")?.ToString() };

            //Languages
            Languages = new List<string> { Raw.SelectToken("newsItem.language")?.ToString() };

            //Subjects & Ric codes
            Subjects = GetSubjects();
            // This must run after Subjects is assigned, because GetRICCodes reads that property;
            // if it ran before, the list would come out empty.
            RICCodes = GetRICCodes();

            //News type
            Urgency = (Raw["messageType"]?.Value<int>() == 1) ? NewsUrgencyType.Update : NewsUrgencyType.Regular;

            //Creation & update date
            if (Session.TryParseDateTimeFromToken(Raw.SelectToken("newsItem.metadata.firstCreated"), out var creationDate))
            {
                this.CreationDate = creationDate;
            }
            if (Session.TryParseDateTimeFromToken(Raw.SelectToken("newsItem.sourceTimestamp"), out var updateDate))
            {
                this.UpdateDate = updateDate;
            }

            //Asset scores
            Scores = GetScores();

        }

        public string HeadlineTitle { get; }
        public IList<string> Sources { get; }
        public IList<string> Languages { get; }
        public IList<string> Subjects { get; }
        public IList<string> RICCodes { get; }
        /// <summary>
        /// Update only when messageType is the integer 1; any other value, or a missing field,
        /// gives Regular.
        /// </summary>
        public NewsUrgencyType Urgency { get; }
        /// <summary>
        /// Stays at default(DateTime) when firstCreated is missing or cannot be parsed; UpdateDate
        /// does the same for sourceTimestamp.
        /// </summary>
        public DateTime CreationDate { get; }
        public DateTime UpdateDate { get; }

        public JObject Raw { get; }

        public IList<INewsAssetScores> Scores { get; }

        private List<string> GetSubjects()
        {
            var subjects = new List<string>();
            JArray subjectTokens = Raw.SelectToken("newsItem.subjects") as JArray;
            if (subjectTokens != null)
            {
                foreach (var subjTok in subjectTokens)
                {
                    subjects.Add(subjTok.ToString());
                }
            }
            return subjects;
        }

        private List<string> GetRICCodes()
        {
            var RicCodes = new List<string>();
            if (Subjects != null)
            {
                // Keeps only subjects that carry the R: prefix and strips it, so R:VOD.L yields
                // VOD.L.
                foreach (var sub in Subjects.Where(x => x != null && x.StartsWith("R:")))
                {
                    RicCodes.Add(sub.Substring(2));
                }
            }
            return RicCodes;
        }

        private List<INewsAssetScores> GetScores()
        {
            var assetScores = new List<INewsAssetScores>();
            // An absent or non-array analyticsScores node gives an empty list, not null.
            JArray assetTokens = Raw.SelectToken("analytics.analyticsScores") as JArray;
            if (assetTokens != null)
            {
                foreach (var asset in assetTokens)
                {
                    assetScores.Add(new NewsAssetScores(asset as JObject));
                }
            }
            return assetScores;
        }
    }
}
