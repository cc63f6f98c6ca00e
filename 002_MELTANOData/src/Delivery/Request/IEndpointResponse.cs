using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Request
{
    /// <summary>
    /// Response of an endpoint request.
    /// </summary>
    public interface IEndpointResponse : IResponse
    {
        /// <summary>
        /// The response body.
        /// </summary>
        IEndpointData Data { get; }

        /// <summary>
        /// HTTP content headers of the response body.
        /// </summary>
        JToken HttpContentHeader { get; }
    }
}
