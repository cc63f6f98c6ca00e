using System;
using System.Collections.Generic;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// Provides additional methods which supports data requests of various styles including `Batch Requests` (see `getDataAsync`),
    /// `Buffered Stream Requests` (see `getStreamCursor`) and `Callback Stream Requests` (see `getStreamCallback`).
    /// </summary>
    public interface IDesktopSession : ISession
    {
        /// <summary>
        /// Records a callback delegate to be called to return the status of a streaming endpoint request (managed by Session) and returns the endpoint as a JSON object
        /// to the client application.
        /// </summary>
        /// <param name="cb">The callback to be invoked to return the currently requested streaming endpoints. The first parameter is the endpoint type requested, the second "endpoints" parameter provides a list of the discovered endpoints.
        /// The return list will be null for the reason of Rejected, Permission denied or Failed or empty for Something went wrong.</param>
        /// <returns>`IDesktopSession` instance</returns>
        IDesktopSession OnStreamingEndpoint(Action<string, IList<IStreamingEndpoint>, ISession> cb);

        /// <summary>
        /// Session definition used to open or close the session after all the parameter configuations
        /// are performed during sesssion definition.
        /// </summary>
        IDesktopSessionDefinitionParams Definition { get; }

    }
}
