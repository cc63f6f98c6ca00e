/*
 * Adapts System.Net.WebSockets.ClientWebSocket to the library's IWebSocket contract. The extension
 * method registers a factory, and Register must run before any other member because it stores the
 * parameters and creates the socket. ConnectAsync replaces a socket that can no longer connect,
 * then connects. It then calls OpenCb and starts a background receive loop that reassembles text
 * frames into strings for MessageCb. CloseAsync sends a close frame and returns a task that
 * completes when the peer's close frame arrives or the connection is terminated. Expected socket
 * exceptions abort the socket and are reported through CloseCb instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Delivery.Stream;

namespace MELTANO.Data.WebSockets
{
    /// <summary>
    /// Here we provide the implementation to web-socket open, read and close for MS/.Net legacy web-socket
    /// The lazy instantiation/registering approach is to quiet net standard builds from referring legacy web socket library.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class ClientWebSocketImplExtension
    {
        /// <summary>
        /// Only stores a factory; no socket exists until the factory runs and Register is called.
        /// The same instance is returned for chaining.
        /// </summary>
        public static RDPRegisterWebSocket ClientWebSocket(this RDPRegisterWebSocket ws)
        {
            ws.RegisterWebSocketImpl = () => new ClientWebSocketImpl();
            return ws;
        }
    }

    internal sealed class ClientWebSocketImpl : IWebSocket
    {
        /// <summary>
        /// Null until Register; State then reports Closed.
        /// </summary>
        private ClientWebSocket _webSocket = null;
        private bool _disposed = false;
        private IWebSocketDefinitionParams _params;
        /// <summary>
        /// Used as both the receive and send buffer sizes and for the receive loop's buffer.
        /// </summary>
        private const int ChunkSize = 61430;
        /// <summary>
        /// Created only by CloseAsync, completed with false by CompleteCloseTask or
        /// TerminateConnection.
        /// </summary>
        private TaskCompletionSource<bool> _closeTask = null;

        public void Dispose()
        {
            // The flag makes repeated Dispose calls, including the one from the finalizer, do the
            // abort and dispose only once.
            if (!_disposed)
            {
                _disposed = true;

                _webSocket?.Abort();
                _webSocket?.Dispose();
            }

            GC.SuppressFinalize(this);
        }

        ~ClientWebSocketImpl()
        {
            Dispose();
        }

        public void Register(IWebSocketDefinitionParams wsParams)
        {
            _params = wsParams;
            CreateWebSocket();
        }
        /// <summary>
        /// A null socket and the unmapped states (None, CloseReceived, Aborted) all report Closed.
        /// </summary>
        public RDPWebSocket.State State => _webSocket?.State switch
        {
            WebSocketState.Open => RDPWebSocket.State.Open,
            WebSocketState.Connecting => RDPWebSocket.State.Connecting,
            WebSocketState.CloseSent => RDPWebSocket.State.Closing,
            WebSocketState.Closed => RDPWebSocket.State.Closed,
            _ => RDPWebSocket.State.Closed,
        };

        public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
        {
            // A ClientWebSocket cannot be connected again, so closed or aborted sockets are
            // replaced; CloseReceived is aborted first. A fresh socket in None state is used as
            // is.
            switch (_webSocket.State)
            {
                case WebSocketState.CloseReceived:
                    _webSocket.Abort();
                    CreateWebSocket();
                    break;

                case WebSocketState.Closed:
                case WebSocketState.Aborted:
                    CreateWebSocket();
                    break;
            }

            // Failures propagate to the caller, and OpenCb and the receive loop start only after a
            // successful connect.
            await _webSocket.ConnectAsync(new Uri(_params.Url), cancellationToken).ConfigureAwait(false);
            _params.OpenCb(this);
            // Exceptions that ProcessException does not handle stay in this unobserved task.
            _ = EventLoopAsync(); //No need to await
            return true;
        }

        public Task SendAsync(string msg)
        {
            // When the socket is not open the message is dropped and a completed task is returned.
            if (_webSocket.State == WebSocketState.Open)
            {
                ArraySegment<byte> bytesToSend = new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg));
                // The whole message goes out as a single text frame, with endOfMessage true.
                return _webSocket.SendAsync(bytesToSend, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            return Task.CompletedTask;
        }

        public Task CloseAsync()
        {
            if (_webSocket.State == WebSocketState.Open)
            {
                _closeTask = new TaskCompletionSource<bool>();
                try
                {
                    // Blocks until the close frame is sent. The state becomes CloseSent, which the
                    // receive loop still accepts, so it keeps reading until the peer's close frame
                    // arrives.
                    _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    if (!ProcessException(e))
                        throw;
                }
                // A handled exception has already completed _closeTask through
                // TerminateConnection.
                return _closeTask?.Task;
            }
            return Task.CompletedTask;
        }

        private void CreateWebSocket()
        {
            _webSocket = new ClientWebSocket();
            _webSocket.Options.SetBuffer(ChunkSize, ChunkSize);
            _webSocket.Options.AddSubProtocol(_params.Protocol);
        }

        private async Task EventLoopAsync()
        {
            var buffer = WebSocket.CreateClientBuffer(ChunkSize, ChunkSize);
            // Starts at twice ChunkSize (2 × 61430 = 122860) so typical multi-frame messages need
            // no regrowth.
            StringBuilder stringResult = new StringBuilder(122860);
            // The decoder keeps state between calls, so a multi-byte UTF-8 character split across
            // two frames still decodes; passing EndOfMessage flushes it.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            // Big enough for the most characters one full buffer can decode to, so GetChars cannot
            // overflow it.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Count)];

            try
            {
                // CloseSent is included so that after CloseAsync the loop still reads until the
                // peer's close frame arrives.
                while (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.CloseSent)
                {
                    stringResult.Clear();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _webSocket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // The close task completes before CloseCb runs, so a caller awaiting
                            // CloseAsync resumes with false.
                            CompleteCloseTask();
                            InvokeCloseCallbackBySocketState(result);
                        }
                        else
                        {
                            int charCount = decoder.GetChars(buffer.Array, buffer.Offset, result.Count, chars, 0, result.EndOfMessage);
                            stringResult.Append(chars, 0, charCount);
                        }
                    } while (!result.EndOfMessage);

                    // Close frames are not delivered as messages; after one, the state leaves
                    // Open/CloseSent and the loop ends.
                    if (result.MessageType != WebSocketMessageType.Close)
                        _params.MessageCb(this, stringResult.ToString());
                }
            }
            catch (Exception e)
            {
                // Unhandled exception types are rethrown into the fire-and-forget task.
                if (!ProcessException(e))
                    throw;
            }
        }

        #region Private

        private void InvokeCloseCallbackBySocketState(WebSocketReceiveResult result)
        {
            string reason = $"{result.CloseStatusDescription} ({result.CloseStatus})";
            // After a close frame is received, the state is Closed if this side sent its close
            // first, or CloseReceived if the peer started the close.
            switch (_webSocket.State)
            {
                case WebSocketState.Closed:
                    _params.CloseCb(this, $"{this} Connection closed [{reason}]");
                    break;
                case WebSocketState.CloseReceived:
                    _params.CloseCb(this, $"{this} Connection closing [{reason}]");
                    break;
                case WebSocketState.CloseSent:
                    _params.CloseCb(this, $"{this} Connection close initiated [{reason}]");
                    break;
                default:
                    _params.CloseCb(this, $"{this} Connection close notification: {_webSocket.State} [{reason}]");
                    break;
            }
        }

        private void CompleteCloseTask()
        {
            // WaitingForActivation is the status of a TaskCompletionSource task that is not yet
            // completed, so a task that already finished is left alone.
            if (_closeTask?.Task.Status == TaskStatus.WaitingForActivation)
                _closeTask.TrySetResult(false);
        }


        private bool ProcessException(Exception e)
        {
            // True means the connection was aborted and reported, so the caller swallows the
            // exception; false makes the caller rethrow. TaskCanceledException also matches the
            // OperationCanceledException case.
            return e switch
            {
                ObjectDisposedException _ => TerminateConnection($"{e.Message}"),
                OperationCanceledException _ => TerminateConnection($"{e.Message}"),
                EndOfStreamException _ => TerminateConnection($"{e.Message}"),
                InvalidOperationException _ => TerminateConnection($"{e.Message}"),
                WebSocketException we => TerminateConnection($"Code: {we.WebSocketErrorCode}. Reason: [{we.Message}]"),
                _ => false,
            };
        }

        private bool TerminateConnection(string msg)
        {
            // Aborts first, then calls CloseCb, then releases any pending CloseAsync with false;
            // it always returns true.
            _webSocket.Abort();
            _params.CloseCb(this, $"{this} connection terminated. {msg}");
            if (_closeTask?.Task.Status == TaskStatus.WaitingForActivation)
                _closeTask.TrySetResult(false);
            return true;
        }

        public override string ToString() => "Microsoft's ClientWebSocket";
        #endregion Private
    }
}
