/*
 * Wraps the endpoint response of a story request, building StoryData from its raw JSON only when
 * the request succeeded, and passes status, headers and success straight through from the wrapped
 * response.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal class StoryResponse : IStoryResponse
    {
        private readonly ISession _session;

        private IEndpointResponse _response;
        private IEndpointResponse Response
        {
            get => _response;

            set
            {
                _response = value;
                // Data stays null when IsSuccess is false, so callers check IsSuccess first; the
                // response itself must not be null or this line throws.
                if (_response.IsSuccess)
                {
                    // If Raw is not a JObject, the as cast hands null to StoryData.
                    Data = new StoryData(_session, (_response.Data.Raw as JObject));
                }
            }
        }
        public StoryResponse(ISession session, IEndpointResponse response)
        {
            // Must be assigned before Response, because the Response setter passes _session into
            // StoryData.
            _session = session;
            Response = response;
        }

        public IStoryData Data { get; internal set; }

        /// <inheritdoc cref="IResponse.HttpStatus"/>
        public JObject HttpStatus => Response.HttpStatus;

        /// <inheritdoc cref="IResponse.HttpHeaders"/>
        public JToken HttpHeaders => Response.HttpHeaders;

        /// <summary>
        /// Returns whether the result look valid one or not.
        /// </summary>
        public bool IsSuccess => Response.IsSuccess;
    }
}
