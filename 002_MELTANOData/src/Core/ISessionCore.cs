/*
 * Shared session plumbing: passing events and state changes to client callbacks, turning HTTP
 * responses into endpoint responses, and exposing the access token, app key and app name.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using MELTANO.Data.Delivery.Request;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Core
{
    internal interface ISessionCore
    {
        /// <summary>
        /// Events take either plain text or a JObject payload and go to a list of subscribers,
        /// while state goes to one callback.
        /// </summary>
        void ReportSessionEvent(ISession session, IList<System.Action<Session.EventCode, JObject, ISession>> EventCb, Session.EventCode e, string eventMsg);

        void ReportSessionEvent(ISession session, IList<System.Action<Session.EventCode, JObject, ISession>> EventCb, Session.EventCode e, JObject eventMsg);

        void ReportSessionState(ISession session, System.Action<Session.State, string, ISession> StateCb, Session.State state, string stateMsg);

        Task<IEndpointResponse> ProcessResponseContentAsync(HttpResponseMessage httpResponse);

        string? AccessToken { get; }

        string AppKey { get; }

        string AppName { get; }
    }
}
