using System;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Delivery.Stream;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// The ISession instance defines the connection parameters to a given
    /// session and acts as an object instance to interact with that session.
    /// A session can be opened and closed and provides utilities such as
    /// callback registration to receive session status change notifications.
    /// The state of the session indicates the ability for the DAL to interact
    /// with the Data Services.
    /// </summary>
    public interface ISession : IDisposable
    {
        #region State Machine

        /// <summary>
        /// Synchronously attempts to open the session and returns the state after the attempt fails or succeeds.
        /// </summary>
        /// <returns>`Session.State` Returns the state after the attempt fails or succeeds.</returns>
        Session.State Open(CancellationToken cancellationToken = default);

        /// <summary>
        /// Asynchronously attempts to open the session and returns the state after the attempt fails or succeeds.
        /// </summary>
        /// <returns>A `Task<Session.State>` object. Returns the task which will return the open state after the attempt fails or succeeds.</returns>
        Task<Session.State> OpenAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Return the session open state
        /// </summary>
        /// <returns>`Session.State` value indicating the session state</returns>
        Session.State OpenState { get; }

        /// <summary>
        /// Return the streaming state if we have a valid session
        /// </summary>
        /// <returns>`Connection.State` value indicating the streaming state</returns>
        Connection.State StreamingState { get; }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Specifies the event codes this session has last returned to the client application.
        /// </summary>
        Session.EventCode LastEventCode { get; }
        /// <summary>
        /// Specifies the specific response object for this session.
        /// </summary>
        object? LastEventMessage { get; }

        #endregion

        /// <summary>
        /// Check whether the current session supports or not support data interaction calls
        /// </summary>
        bool SupportsDataRequests { get; }

        /// <summary>
        /// Configuration the session was built with, shared with delivery components.
        /// </summary>
        internal IConfigDb ConfigDb { get; }

        /// <summary>
        /// Synchronously tears down the session.
        /// </summary>
        /// <returns>A `bool` object. Returns status spec. true when complete.</returns>
        bool Close();

        /// <summary>
        /// Asynchronously tears down the session.
        /// </summary>
        /// <returns>A `Task<bool>` object. Returns status spec. true when complete.</returns>
        Task<bool> CloseAsync();

        /// <summary>
        /// Records a callback delegate to be called to return the status of the open session request. This is used in conjunction with the asynchronous Open() method.
        /// </summary>
        /// <param name="cb">An `Action<Session.State, String>` delegate to be invoked to return the state of the session along with text message that may contain additional information. When synchronous Open() method is used, it is not necessary to register an event callback </param>
        /// <returns>`ISession` instance</returns>
        ISession OnState(System.Action<Session.State, string, ISession> cb);

        /// <summary>
        /// Records a callback delegate to be called to return an event on this session to the client application.
        /// </summary>
        /// <param name="cb">The callback to be invoked to return the currently defined event code as the first parameter and event code specific information as the second parameter.</param>
        /// <returns>`ISession` instance</returns>
        ISession OnEvent(System.Action<Session.EventCode, JObject, ISession> cb);
    }
}
