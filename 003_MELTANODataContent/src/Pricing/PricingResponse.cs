using System.Collections.Generic;
using System.Linq;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// One snapshot answer put together from the replies of all its requests. It succeeds only
    /// when every request did; the status and headers are those of the first failed reply, or of
    /// the last reply when all succeeded.
    /// </summary>
    internal class PricingResponse : IPricingResponse
    {
        private readonly IEndpointResponse _response;

        public PricingResponse(IList<IEndpointResponse> responses)
        {
            _response = responses.FirstOrDefault(r => !r.IsSuccess) ?? responses.Last();
            var raw = new JArray();
            foreach (var response in responses.Where(r => r.IsSuccess))
            {
                if (response.Data?.Raw is JArray items)
                {
                    foreach (var item in items)
                    {
                        raw.Add(item);
                    }
                }
            }
            if (responses.Any(r => r.IsSuccess))
            {
                Data = new SnapshotData(raw);
            }
        }

        public ISnapshotData Data { get; }

        public JObject HttpStatus => _response.HttpStatus;

        public JToken HttpHeaders => _response.HttpHeaders;

        public bool IsSuccess => _response.IsSuccess;
    }
}
