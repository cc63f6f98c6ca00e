using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Delivery.Request;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// Provides additional methods which supports data requests of various styles including `Batch Requests` (see `getDataAsync`),
    /// `Buffered Stream Requests` (see `getStreamCursor`) and `Callback Stream Requests` (see `getStreamCallback`).
    /// </summary>
    public interface IPlatformSession : ISession
    {
        /// <summary>
        /// Records a callback delegate to be called to return the status of a streaming endpoint request (managed by Session) and returns the endpoint as a JSON object
        /// to the client application.
        /// </summary>
        /// <param name="cb">The callback to be invoked to return the currently requested streaming endpoints. The first parameter is the endpoint type requested, the second "endpoints" parameter provides a list of the discovered endpoints.
        /// The return list will be null for the reason of Rejected, Permission denied or Failed or empty for Something went wrong.</param>
        /// <returns>`IPlatformSession` instance</returns>
        IPlatformSession OnStreamingEndpoint(System.Action<string, IList<IStreamingEndpoint>, ISession> cb);

        /// <summary>
        /// The JObject and string overloads let callers report structured or plain event messages
        /// to the registered OnEvent callbacks.
        /// </summary>
        internal void ReportSessionEvent(Session.EventCode code, JObject msg);
        internal void ReportSessionEvent(Session.EventCode code, string msg);

        internal IConfigDb Configuration { get; }

        /// <summary>
        /// Notifies OnState listeners. Callers are expected to pass a new state, not re-report the
        /// current one.
        /// </summary>
        internal void ReportSessionStateChange(Session.State newState);

        /// <summary>
        /// accessToken and header may be null; content is null for body-less methods such as GET.
        /// </summary>
        internal Task<HttpResponseMessage> HttpDataRequestAsync(HttpClient client, System.Uri uri, HttpMethod method, HttpContent? content, string? accessToken, IDictionary<string, List<string>>? header, CancellationToken cancellationToken = default);

        internal Task<IEndpointResponse> ProcessResponseContentAsync(HttpResponseMessage httpResponse);

        /// <summary>
        /// Session definition used to open or close the session after all the parameter configuations
        /// are performed during sesssion definition.
        /// </summary>
        IPlatformSessionDefinitionParams Definition { get; }

        /// <summary>
        /// Pushes a renewed access token to the open streaming connections.
        /// </summary>
        internal Task RefreshStreamTokenAsync();
    }
}
