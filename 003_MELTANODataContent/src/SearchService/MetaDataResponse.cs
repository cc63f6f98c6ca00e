/*
 * Wraps the endpoint response of a metadata request. On success, the setter builds
 * MetaDataProperties from the raw JSON. Status, headers, and the success flag are read straight
 * from the wrapped response.
 */
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.SearchService
{
    internal class MetaDataResponse : IMetaDataResponse, IResponse
    {
        private IEndpointResponse _response;


        private IEndpointResponse Response
        {
            get
            {
                return this._response;
            }

            set
            {
                this._response = value;
                // On failure Data stays null. It is also given a null JObject if the raw payload
                // is not a JObject.
                if (this._response.IsSuccess)
                {
                    this.Data = new MetaDataProperties(this._response.Data.Raw as Newtonsoft.Json.Linq.JObject);
                }
            }
        }


        public MetaDataResponse(IEndpointResponse response)
        {
            this.Response = response;
        }


        public IMetaDataProperties Data { get; internal set; }


        public Newtonsoft.Json.Linq.JObject HttpStatus => this.Response.HttpStatus;


        public Newtonsoft.Json.Linq.JToken HttpHeaders => this.Response.HttpHeaders;


        public bool IsSuccess => this.Response.IsSuccess;
    }
}
