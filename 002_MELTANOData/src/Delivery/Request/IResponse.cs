using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Request
{
    /// <summary>
    /// Status part shared by every response returned from a data request.
    /// </summary>
    public interface IResponse
    {
        /// <summary>
        /// HTTP status of the request: "HTTPStatusCode" (int) and "HTTPReasonPhrase".
        /// </summary>
        JObject HttpStatus { get; }

        /// <summary>
        /// HTTP response headers, one property per header name.
        /// </summary>
        JToken HttpHeaders { get; }

        /// <summary>
        /// True when the request returned a success (2xx) status.
        /// </summary>
        bool IsSuccess { get; }
    }
}
