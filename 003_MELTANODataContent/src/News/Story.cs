using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Core;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Provided a static method to retrieve a NewsStory.
    /// </summary>
    public static class Story
    {
        /// <summary>
        /// Return an IStoryDefinition to allow configuring the strongly typed
        /// News Story
        /// and fetching its response using its GetData method.
        /// </summary>
        /// <param name="storyId">The story id to provide to the definition</param>
        /// <returns>An IStoryDefinition</returns>
        public static IStoryDefinition Definition(string storyId) => new StoryDefinition(storyId);

        /// <summary>
        /// Return an IStoryDefinition to allow configuring the strongly typed
        /// News Story
        /// and fetching its response using its GetData method.
        /// </summary>
        /// <returns>An IStoryDefinition</returns>
        public static IStoryDefinition Definition() => new StoryDefinition();
    }

    /// <summary>
    /// Story parsed with JSON paths taken from the session's configuration, so the session must be
    /// set before the path properties are read.
    /// </summary>
    internal class StoryData : IStoryData, INewsItem
    {
        private readonly ISession _session;

        public StoryData(ISession session, JObject story)
        {
            _session = session;

            Raw = story;

            // Accepts either a reply with a top-level "newsItem" or one whose item is the first
            // element of "data"; if neither is an object, every field keeps its default.
            var newsItemObject = (story.ContainsKey("newsItem") ? story["newsItem"] : story.SelectToken("data[0]")) as JObject;
            if (newsItemObject != null)
            {
                NewsStory = newsItemObject.SelectToken(RegularStoryToken)?.ToString();

                HtmlNewsStory = newsItemObject.SelectToken(HtmlStoryToken)?.ToString();

                HeadlineTitle = newsItemObject.SelectToken(StoryHeadlineToken)?.ToString();

                Creators = GetCreators(newsItemObject);
                Sources = GetSources(newsItemObject);
                Languages = GetLanguages(newsItemObject);
                Subjects = GetSubjects(newsItemObject);
                // Subjects must be assigned before this, since GetRICCodes reads the property.
                RICCodes = GetRICCodes();

                if (newsItemObject.SelectToken(UrgencyToken) is JValue urgency)
                {
                    // Only a value of 1 maps to 1; anything else maps to 0, and a missing token
                    // leaves the default.
                    Urgency = (NewsUrgencyType)((int)urgency == 1 ? 1 : 0);
                }

                if (Session.TryParseDateTimeFromToken(newsItemObject.SelectToken(CreationDateToken), out DateTime parsedDate))
                {
                    CreationDate = parsedDate;
                }

                if (Session.TryParseDateTimeFromToken(newsItemObject.SelectToken(UpdateDateToken), out DateTime parsedUpdatedDate))
                {
                    UpdateDate = parsedUpdatedDate;
                }
            }
        }
        public string NewsStory { get; }

        public string HtmlNewsStory { get; }

        public JObject Raw { get; }

        public string HeadlineTitle { get; }

        public IList<string> Creators { get; }

        public IList<string> Sources { get; }

        public IList<string> Languages { get; }

        public IList<string> Subjects { get; }

        public IList<string> RICCodes { get; }

        public NewsUrgencyType Urgency { get; }

        public DateTime CreationDate { get; }

        public DateTime UpdateDate { get; }

        /// <summary>
        /// Each path is looked up in the configuration on every read, with an empty default.
        /// </summary>
        private string RegularStoryToken => _session.ConfigDb.ApiParam("data.news.content.stories.news-story", "");
        private string HtmlStoryToken => _session.ConfigDb.ApiParam("data.news.content.stories.html-news-story", "");
        private string StoryHeadlineToken => _session.ConfigDb.ApiParam("data.news.content.stories.story-headline", "");
        private string CreatorsToken => _session.ConfigDb.ApiParam("data.news.content.stories.creators", "");
        private string SourcesToken => _session.ConfigDb.ApiParam("data.news.content.stories.sources", "");
        private string LanguagesToken => _session.ConfigDb.ApiParam("data.news.content.stories.languages", "");
        private string SubjectsToken => _session.ConfigDb.ApiParam("data.news.content.stories.subjects", "");
        private string UrgencyToken => _session.ConfigDb.ApiParam("data.news.content.stories.urgency", "");
        private string CreationDateToken => _session.ConfigDb.ApiParam("data.news.content.stories.creation-date", "");
        private string UpdateDateToken => _session.ConfigDb.ApiParam("data.news.content.stories.update-date", "");

        /// <summary>
        /// Keeps entries whose role contains ":source" and takes their "_qcode"; GetSources applies
        /// the same rule with its own configured path.
        /// </summary>
        private List<string> GetCreators(JObject root)
        {
            List<string> creators = new List<string>();
            if (root.SelectToken(CreatorsToken) is JArray jarray)
            {
                foreach (JToken jcreator in jarray)
                {
                    string role = jcreator["_role"]?.ToString();
                    if (role != null && role.Contains(":source"))
                    {
                        creators.Add(jcreator["_qcode"]?.ToString());
                    }
                }
            }
            return creators;
        }

        private List<string> GetSources(JObject root)
        {
            List<string> sources = new List<string>();
            if (root.SelectToken(SourcesToken) is JArray jarray)
            {
                foreach (JToken jsource in jarray)
                {
                    string role = jsource["_role"]?.ToString();
                    if (role != null && role.Contains(":source"))
                    {
                        sources.Add(jsource["_qcode"]?.ToString());
                    }
                }
            }
            return sources;
        }

        private List<string> GetLanguages(JObject root)
        {
            List<string> languages = new List<string>();
            if (root.SelectToken(LanguagesToken) is JArray jarray)
            {
                foreach (JToken jlanguage in jarray)
                    languages.Add(jlanguage["_tag"]?.ToString());
            }
            return languages;
        }

        private List<string> GetSubjects(JObject root)
        {
            List<string> subjects = new List<string>();
            if (root.SelectToken(SubjectsToken) is JArray jarray)
            {
                foreach (JToken jsubject in jarray)
                    subjects.Add(jsubject["_qcode"]?.ToString());
            }
            return subjects;
        }

        private List<string> GetRICCodes()
        {
            List<string> values = new List<string>();
            if (Subjects != null)
            {
                foreach (string val in Subjects)
                {
                    if (val != null && val.StartsWith("R:"))
                        values.Add(val.Substring(2));
                }
            }
            return values;
        }
    }

    // Earlier copies of StoryDefinition and StoryResponse, left out of the build: the built ones are in
    // StoryDefinition.cs and StoryResponse.cs.
#if false
    /// <summary>
    /// Fluent builder for a single story; all sync overloads block on the async path.
    /// </summary>
    internal class StoryDefinition : IStoryDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public StoryDefinition(string storyId = null)
        {
            RequestParams.StoryId = storyId;
        }

        public IStoryDefinitionParams Properties => RequestParams;

        public IStoryDefinition FullContent(bool fullContent)
        {
            RequestParams.FullContent = fullContent;
            return this;
        }

        public IStoryDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IStoryResponse GetData(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IStoryResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IStoryResponse GetData(Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IStoryResponse GetData(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IStoryResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, null, cancellationToken);
        }

        public Task<IStoryResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IStoryResponse> GetDataAsync(Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IStoryResponse> GetDataAsync(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }

            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        public async Task<IStoryResponse> GetDataInternalAsync(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Uses the constructor without the definition, so the full-content flag is not carried
            // into the response.
            StoryResponse response = new StoryResponse(await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false));
            cb?.Invoke(response, RequestParams, session);
            return response;
        }

        internal class Params : IDataAccessor, IStoryDefinitionParams
        {
            public string StoryId { get; set; }
            public bool FullContent { get; set; }
            public object Closure { get; set; }


            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
            {
                // The endpoint name holds a {storyId} placeholder, filled by the path parameter
                // below.
                EndpointDefinition = EndpointRequest.Definition(session, "data.news", "news.new-content.stories.{storyId}");
                EndpointDefinition.PathParameter(StoryId);
                if(FullContent)
                {
                    EndpointDefinition.QueryParameter("fullContent", "true");
                }
                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            private IEndpointDefinition EndpointDefinition { get; set; }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("{");
                builder.AppendLine("\tStory ID: " + StoryId);
                builder.AppendLine("\tFull Content: " + FullContent);
                builder.AppendLine($"\tClosure: {Closure}");
                builder.AppendLine("}");
                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Parses a story on success and picks the session whose configuration supplies the JSON paths.
    /// </summary>
    internal class StoryResponse : IStoryResponse
    {
        private IEndpointResponse _response;
        private readonly bool _fullContent;

        public StoryResponse(IEndpointResponse response, IStoryDefinition definition)
        {
            _fullContent = definition.Properties.FullContent;
            Response = response;
        }

        public StoryResponse(IEndpointResponse response)
        {
            Response = response;
        }
        public IStoryData Data { get; internal set; }
        public JObject HttpStatus => Response.HttpStatus;
        public JToken HttpHeaders => Response.HttpHeaders;
        public bool IsSuccess => Response.IsSuccess;

        private IEndpointResponse Response
        {
            get => _response; set
            {
                _response = value;
                if (_response.IsSuccess)
                {
                    JObject querystring;
                    // Query parameters come from the request when it is present, otherwise from
                    // the request echoed in the data.
                    if (_response.Request != null)
                    {
                        querystring = _response.Request.QueryParameters as JObject;
                    }
                    else
                    {
                        querystring = _response.Data.Request;
                    }

                    Session session;

                    // Selects the session matching the "app_key" query value, falling back to the
                    // default session when there is no key or no match.
                    if (querystring != null && querystring.TryGetValue("app_key", out JToken appkey))
                    {
                        session = Core.Session.GetSession(appkey.ToString());
                        if (session == null)
                        {
                            session = Session.DefaultSession;
                        }
                    }
                    else
                    {
                        session = Session.DefaultSession;
                    }

                    StoryData storyObject = new StoryData(session, _response.Data.Raw);
                    Data = storyObject;
                }
            }
        }
    }
#endif
}
