using System;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// Holds the registered WebSocket implementation and creates connections from it.
    /// </summary>
    public static class RDPWebSocket
    {
        /// <summary>
        /// State of a WebSocket connection.
        /// </summary>
        public enum State
        {
            Connecting,
            Open,
            Closing,
            Closed
        }

        /// <summary>
        /// The registration point for a WebSocket implementation.
        /// </summary>
        public static RDPRegisterWebSocket Register { get; } = new RDPRegisterWebSocket();

        public static bool IsWebSocketRegistered => Register.RegisterWebSocketImpl != null;

        /// <summary>
        /// Creates a new socket from the registered implementation.
        /// </summary>
        internal static IWebSocket CreateWebSocket()
        {
            var factory = Register.RegisterWebSocketImpl;
            if (factory == null)
            {
                throw new InvalidOperationException("No WebSocket implementation registered.");
            }
            return factory();
        }

        internal static WebSocketDefinition Definition()
        {
            return new WebSocketDefinition();
        }

        /// <summary>
        /// Fluent builder for the settings given to <see cref="IWebSocket.Register"/>.
        /// </summary>
        internal class WebSocketDefinition
        {
            private readonly Params _params = new Params();

            public IWebSocketDefinitionParams Properties => _params;

            public WebSocketDefinition Url(string url)
            {
                _params.Url = url;
                return this;
            }

            public WebSocketDefinition Protocol(string protocol)
            {
                _params.Protocol = protocol;
                return this;
            }

            public WebSocketDefinition SecureConnection(bool secure)
            {
                _params.SecureConnection = secure;
                return this;
            }

            public WebSocketDefinition OnOpen(Action<IWebSocket> cb)
            {
                _params.OpenCb = cb;
                return this;
            }

            public WebSocketDefinition OnMessage(Action<IWebSocket, string> cb)
            {
                _params.MessageCb = cb;
                return this;
            }

            public WebSocketDefinition OnClose(Action<IWebSocket, string> cb)
            {
                _params.CloseCb = cb;
                return this;
            }

            public WebSocketDefinition OnError(Action<IWebSocket, string> cb)
            {
                _params.ErrorCb = cb;
                return this;
            }

            private class Params : IWebSocketDefinitionParams
            {
                public string Url { get; set; }
                public string Protocol { get; set; }
                public bool SecureConnection { get; set; }
                public Action<IWebSocket> OpenCb { get; set; }
                public Action<IWebSocket, string> MessageCb { get; set; }
                public Action<IWebSocket, string> CloseCb { get; set; }
                public Action<IWebSocket, string> ErrorCb { get; set; }
            }
        }
    }

    /// <summary>
    /// Holds the factory of the WebSocket implementation in use.
    /// </summary>
    public sealed class RDPRegisterWebSocket
    {
        /// <summary>
        /// Factory creating a new socket of the implementation.
        /// </summary>
        public Func<IWebSocket> RegisterWebSocketImpl { internal get; set; }
    }
}
