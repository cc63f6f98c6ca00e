using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using static MELTANO.Data.Content.News.MachineReadableNews;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Represents consolidated version of machine-readable news story.
    /// </summary>
    class MRNStoryData : IMRNStoryData
    {
        /// <summary>
        /// Reads top-level fields of a story message directly. Missing fields leave null values or
        /// empty lists.
        /// </summary>
        public MRNStoryData(JObject mrnEvent)
        {
            Raw = mrnEvent;

            HeadlineTitle = Raw["headline"]?.ToString();

            NewsStory = Raw["body"]?.ToString();

            //Sources
            Sources = new List<string>() { Raw["provider"]?.ToString() };

            //Languages
            Languages = new List<string> { Raw["language"]?.ToString() };

            //Subjects & Ric codes
            Subjects = GetSubject();
            // Must stay after Subjects is assigned, because GetRICCodes reads it.
            RICCodes = GetRICCodes();

            //News type
            MsgType = SetMessageType(Raw["messageType"]);

            //Urgency
            Urgency = SetNewsItemUrgency();

            //Creation & update date
            if (Session.TryParseDateTimeFromToken((Raw["firstCreated"]), out var creationDate))
            {
                // When the token is missing or cannot be parsed, the date keeps DateTime.MinValue.
                // The same holds for UpdateDate.
                this.CreationDate = creationDate;
            }
            if (Session.TryParseDateTimeFromToken((Raw["versionCreated"]), out var updateDate))
            {
                this.UpdateDate = updateDate;
            }
        }
        /// <summary>
        /// Only JSON integers defined in NewsStoryType are mapped, so 3 gives Correction. Floats,
        /// strings, null, or undefined numbers such as 9 give Unknown.
        /// </summary>
        private static NewsStoryType SetMessageType(JToken msgTypeToken)
        {
            if (msgTypeToken is not { Type: JTokenType.Integer })
            {
                return NewsStoryType.Unknown;
            }

            if (!Enum.IsDefined(typeof(NewsStoryType), (int)msgTypeToken))
            {
                return NewsStoryType.Unknown;
            }

            return (NewsStoryType)msgTypeToken.Value<int>();
        }

        /// <summary>
        /// Reads MsgType, so it must run after MsgType is set. Only Alert is Hot, and every other
        /// type, Unknown included, is Regular.
        /// </summary>
        private NewsUrgencyType SetNewsItemUrgency()
        {
            if (this.MsgType != NewsStoryType.Alert)
            {
                return NewsUrgencyType.Regular;
            }
            return NewsUrgencyType.Hot;
        }
        public string HeadlineTitle { get; }

        //news sources ie. ["RTRS"]
        public IList<string> Sources { get; }

        //language ie. ["English"]
        public IList<string> Languages { get; }

        //a list of subjects (character values) of the article
        public IList<string> Subjects { get; }

        //a list of Calleria Instrument Codes (RIC) associated with this piece of news
        public IList<string> RICCodes { get; }

        //returns if the news is flashing or regular
        public NewsUrgencyType Urgency { get; }

        //creation date
        public DateTime CreationDate { get; }

        //update date
        public DateTime UpdateDate { get; }

        //News content (in StoryFormat xml)
        public string NewsStory { get; }

        //raw MRN message json object
        public JObject Raw { get; }

        //message type of the story
        public NewsStoryType MsgType { get; }

        private List<string> GetSubject()
        {
            var subjects = new List<string>();
            JArray subjectTokens = Raw["subjects"] as JArray;
            if (subjectTokens != null)
            {
                foreach (var subjTok in subjectTokens)
                {
                    subjects.Add(subjTok.ToString());
                }
            }
            return subjects;
        }

        //Returns RICS generating this MRN
        private List<string> GetRICCodes()
        {
            var RicCodes = new List<string>();
            if (Subjects != null)
            {
                // The "R:" prefix marks an instrument code, and the code is kept without its
                // prefix.
                foreach (var sub in Subjects.Where(x => x != null && x.StartsWith("R:")))
                {
                    RicCodes.Add(sub.Substring(2));
                }
            }
            return RicCodes;
        }
    }
}
