/*
 * Wraps a single endpoint response for a news analysis call. Status, headers and success are read
 * through from the wrapped response. On success, the raw payload is also exposed as a JSON object.
 */
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal class AnalyzeResponse : IAnalyzeResponse
    {
        private IEndpointResponse _response;

        private IEndpointResponse Response
        {
            get => _response;
            // Data is filled only on success and stays null otherwise. It is also null when the
            // raw payload is not a JObject, because the "as" cast yields null instead of throwing.
            set
            {
                _response = value;
                if (_response.IsSuccess)
                {
                    Data = _response.Data!.Raw as JObject;
                }
            }
        }

        public AnalyzeResponse(IEndpointResponse response)
        {
            Response = response;
        }

        public JObject? HttpStatus
        {
            get => Response.HttpStatus;
        }

        public JToken HttpHeaders
        {
            get => Response.HttpHeaders;
        }

        public bool IsSuccess
        {
            get => Response.IsSuccess;
        }

        public JObject? Data { get; internal set; }
    }
}
