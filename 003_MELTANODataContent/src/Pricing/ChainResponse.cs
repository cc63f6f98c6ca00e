/*
 * Wraps an endpoint reply for a chain request, passing status, headers and success straight
 * through, and parses the raw JSON into ChainData only when the reply succeeded; otherwise Data
 * stays null.
 */
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Pricing
{
    internal class ChainResponse : IChainResponse
    {
        public ChainResponse(IEndpointResponse response)
        {
            Response = response;
        }

        private IEndpointResponse response;
        private IEndpointResponse Response
        {
            get
            {
                return response;
            }
            set
            {
                response = value;
                // A null response throws here, from inside the constructor.
                if (response.IsSuccess)
                    this.Data = new ChainData(response.Data.Raw as JObject);
            }
        }

        public IChainData Data { get; internal set; }

        public JObject HttpStatus => Response.HttpStatus;

        public JToken HttpHeaders => Response.HttpHeaders;

        public bool IsSuccess => Response.IsSuccess;
    }
}
