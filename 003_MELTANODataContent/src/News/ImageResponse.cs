/*
 * Wraps the endpoint response of an image request. It passes status, headers and the success flag
 * straight through, and builds ImageData from the raw payload only when the response succeeded.
 */
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    class ImageResponse : IImageResponse
    {
        private IEndpointResponse _response;
        private IEndpointResponse Response
        {
            get
            {
                return _response;   
            }
            // Data is filled only on success, so a failed response leaves it null.
            set
            {
                _response = value;
                if(_response.IsSuccess)
                {
                    Data = new ImageData(_response.Data.Raw);
                }

            }

        }
        public ImageResponse(IEndpointResponse response)
        {
            Response = response;
        }
        public IImageData Data { get; internal set; }

        public JObject HttpStatus { get { return Response.HttpStatus; } }

        public JToken HttpHeaders { get { return Response.HttpHeaders; } }

        public bool IsSuccess => Response.IsSuccess;
    }
}
