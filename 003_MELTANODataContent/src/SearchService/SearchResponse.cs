/*
 * Wraps an endpoint reply for a search request, forwarding status, headers and success. It builds
 * SearchData from the raw JSON, the request properties and the session only when the reply
 * succeeded, and leaves Data null otherwise.
 */
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.SearchService
{
    internal class SearchResponse : ISearchResponse
    {
        private readonly ISearchDefinitionParams _properties;
        private readonly ISession _session;

        public SearchResponse(IEndpointResponse response, ISearchDefinitionParams properties, ISession session)
        {
            _properties = properties;
            _session = session;
            // The properties and session must be stored before this assignment, because the
            // Response setter reads them to build SearchData.
            Response = response;
        }

        private IEndpointResponse _response;
        private IEndpointResponse Response
        {
            get
            {
                return _response;
            }
            set
            {
                _response = value;
                if (_response.IsSuccess)
                {
                    this.Data = new SearchData(_response.Data.Raw as Newtonsoft.Json.Linq.JObject, _properties, _session);
                }
            }
        }

        public ISearchData Data { get; internal set; }

        public Newtonsoft.Json.Linq.JObject HttpStatus => Response.HttpStatus;

        public Newtonsoft.Json.Linq.JToken HttpHeaders => Response.HttpHeaders;

        public bool IsSuccess => Response.IsSuccess;
    }
}
