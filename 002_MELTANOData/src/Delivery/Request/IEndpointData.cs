using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Request
{
    /// <summary>
    /// Body of an endpoint response.
    /// </summary>
    public interface IEndpointData
    {
        /// <summary>
        /// The parsed response body; null when the response carried no body.
        /// </summary>
        JToken Raw { get; }

        /// <summary>
        /// Media type of the response body, for example "application/json".
        /// </summary>
        string ContentType { get; }
    }
}
