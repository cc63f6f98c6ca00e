using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Core
{
    using EventCb = System.Action<Session.EventCode, JObject, ISession>;
    using StateCb = System.Action<Session.State, string, ISession>;

    /// <summary>
    /// Base of the session implementations: their locks, credentials, callback reporting and the
    /// conversion of HTTP responses into <see cref="IEndpointResponse"/>.
    /// </summary>
    internal abstract class SessionCore : ISessionCore
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Guards the session state.
        /// </summary>
        protected readonly object _lockObj = new object();

        /// <summary>
        /// Serialises the lookup and creation of streaming connections.
        /// </summary>
        protected readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public string? AccessToken { get; set; }

        public string AppKey { get; set; }

        public string AppName { get; set; }

        /// <summary>
        /// The text is passed to the callbacks as {"Contents": eventMsg}.
        /// </summary>
        public void ReportSessionEvent(ISession session, IList<EventCb> EventCb, Session.EventCode e, string eventMsg)
        {
            ReportSessionEvent(session, EventCb, e, Session.DefineContents(eventMsg));
        }

        /// <summary>
        /// Every callback is called in registration order. An exception thrown by one is logged and
        /// does not stop the others.
        /// </summary>
        public void ReportSessionEvent(ISession session, IList<EventCb> EventCb, Session.EventCode e, JObject eventMsg)
        {
            logger.Debug("Session event: {code} {msg}", e, eventMsg);
            foreach (var cb in EventCb.ToList())
            {
                try
                {
                    cb(e, eventMsg, session);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Application Exception in session event callback: " + ex.Message);
                }
            }
        }

        public void ReportSessionState(ISession session, StateCb StateCb, Session.State state, string stateMsg)
        {
            try
            {
                StateCb?.Invoke(state, stateMsg, session);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Application Exception in session state callback: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the whole response. A JSON body becomes Data.Raw as parsed JSON; an image body
        /// becomes {"Image": bytes}; any other text that is not JSON is kept as a string value. An
        /// empty body leaves Data.Raw null. HttpStatus holds "HTTPStatusCode" and
        /// "HTTPReasonPhrase".
        /// </summary>
        public async Task<IEndpointResponse> ProcessResponseContentAsync(HttpResponseMessage httpResponse)
        {
            var response = new EndpointResponse
            {
                IsSuccess = httpResponse.IsSuccessStatusCode,
                HttpStatus = new JObject
                {
                    ["HTTPStatusCode"] = (int)httpResponse.StatusCode,
                    ["HTTPReasonPhrase"] = httpResponse.ReasonPhrase
                },
                HttpHeaders = HeadersToJson(httpResponse.Headers),
            };

            var content = httpResponse.Content;
            if (content != null)
            {
                response.HttpContentHeader = HeadersToJson(content.Headers);
                var data = new EndpointData { ContentType = content.Headers.ContentType?.MediaType };

                if (data.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
                {
                    data.Raw = new JObject { ["Image"] = await content.ReadAsByteArrayAsync().ConfigureAwait(false) };
                }
                else
                {
                    data.Raw = ParseBody(await content.ReadAsStringAsync().ConfigureAwait(false));
                }
                response.Data = data;
            }

            return response;
        }

        private static JToken ParseBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                return JToken.Parse(body);
            }
            catch (JsonReaderException)
            {
                return new JValue(body);
            }
        }

        private static JObject HeadersToJson(HttpHeaders headers)
        {
            var result = new JObject();
            foreach (var header in headers)
            {
                result[header.Key] = new JArray(header.Value);
            }
            return result;
        }
    }
}
