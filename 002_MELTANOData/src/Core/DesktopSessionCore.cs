using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Core
{
    using EventCb = System.Action<Session.EventCode, JObject, ISession>;
    using StateCb = System.Action<Session.State, string, ISession>;
    using StreamingEndpointCb = System.Action<string, IList<IStreamingEndpoint>, ISession>;

    /// <summary>
    /// Desktop session through the local proxy. This first form only finds the proxy: Open asks the
    /// proxy status on each configured port and opens on the first that answers; it ends Closed when
    /// none does. The handshake, data requests and streaming through the proxy are not here yet, so
    /// SupportsDataRequests is false.
    /// </summary>
    internal class DesktopSessionCore : SessionCore, IDesktopSession
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly List<StateCb> _stateCb = new List<StateCb>();
        private readonly List<EventCb> _eventCb = new List<EventCb>();
        private readonly IProxyHandler _proxyHandler;
        private readonly HttpClient _httpClient = new HttpClient();
        private Session.State _state;
        private bool _disposed;

        public DesktopSessionCore(IDesktopSessionDefinitionParams sessionParams, JObject sessionConfig, IProxyHandler proxyHandler, IStreamingEndpointProvider provider)
        {
            Definition = sessionParams;
            Configuration = sessionParams.Config.GetConfig(sessionConfig, "sessions.desktop");
            _proxyHandler = proxyHandler ?? new ProxyHandler();
            AppKey = sessionParams.AppKey ?? Session.ApplyEnvVar(Configuration.SessionParam("app-key", (string)null));
            AppName = sessionParams.AppName ?? Session.ApplyEnvVar(Configuration.SessionParam("app-name", (string)null));
            if (!Configuration.SessionParam("supress-default-setup", false))
            {
                Session.DefaultSession = this;
            }
        }

        private IConfigDb Configuration { get; }

        /// <summary>
        /// The proxy port found by the last successful Open.
        /// </summary>
        internal int ProxyPort { get; private set; }

        public IDesktopSessionDefinitionParams Definition { get; }

        IConfigDb ISession.ConfigDb => Configuration;

        public Session.State OpenState
        {
            get
            {
                lock (_lockObj)
                {
                    return _state;
                }
            }
        }

        public Connection.State StreamingState => Connection.State.Closed;

        public Session.EventCode LastEventCode { get; private set; }

        public object LastEventMessage { get; private set; }

        public bool SupportsDataRequests => false;

        public Session.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<Session.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                return Session.State.Closed;

            lock (_lockObj)
            {
                if (_state != Session.State.Closed)
                    return _state;
            }
            ReportStateChange(Session.State.Pending);

            var statusPath = Configuration.SessionParam("api-proxy-paths.status", (string)null);
            foreach (var port in Definition.Ports ?? new int[0])
            {
                var statusUri = new Uri($"http://{Configuration.BaseUrl}:{port}{statusPath}");
                try
                {
                    using (var response = await _proxyHandler.GetStatusAsync(_httpClient, statusUri, cancellationToken).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            ProxyPort = port;
                            logger.Info($"Desktop proxy found at {statusUri}");
                            ReportStateChange(Session.State.Opened);
                            return Session.State.Opened;
                        }
                        logger.Warn($"Desktop proxy status {statusUri} answered {(int)response.StatusCode} {response.ReasonPhrase}");
                    }
                }
                catch (HttpRequestException ex)
                {
                    logger.Warn($"Desktop proxy status {statusUri} unreachable: {ex.Message}");
                }
            }

            ReportEvent(Session.EventCode.SessionAuthenticationFailed,
                $"Unable to reach the desktop proxy on port(s): [{string.Join(",", Definition.Ports ?? new int[0])}]");
            ReportStateChange(Session.State.Closed);
            return Session.State.Closed;
        }

        public bool Close()
        {
            return CloseAsync().GetAwaiter().GetResult();
        }

        public Task<bool> CloseAsync()
        {
            ReportStateChange(Session.State.Closed);
            return Task.FromResult(true);
        }

        public ISession OnState(StateCb cb)
        {
            _stateCb.Add(cb);
            return this;
        }

        public ISession OnEvent(EventCb cb)
        {
            _eventCb.Add(cb);
            return this;
        }

        /// <summary>
        /// Streaming discovery through the proxy is not done yet, so the callback is not used.
        /// </summary>
        public IDesktopSession OnStreamingEndpoint(StreamingEndpointCb cb)
        {
            return this;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                Close();
                _httpClient.Dispose();
                _disposed = true;
            }
        }

        private void ReportStateChange(Session.State newState)
        {
            lock (_lockObj)
            {
                if (_state == newState)
                    return;
                logger.Info("{desktop} Session State transitioned from {orig} to {state}", this, _state, newState);
                _state = newState;
                foreach (var cb in _stateCb)
                {
                    ReportSessionState(this, cb, newState, Session.StateMsg(newState, ToString()));
                }
            }
        }

        private void ReportEvent(Session.EventCode code, string msg)
        {
            LastEventCode = code;
            LastEventMessage = msg;
            ReportSessionEvent(this, _eventCb, code, msg);
        }

        public override string ToString() => nameof(DesktopSession);
    }
}
