using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;
using static MELTANO.Data.Core.Session;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// OAuth2.0 Client Credentials Flow (Section 4.4 of RFC https://tools.ietf.org/html/rfc6749#section-4.4)
    ///
    /// A client application uses client credentials to obtain authorization to access an API using its own identity. An
    /// example would be a service daemon accessing information from a back-end service.
    ///
    /// Client credentials are suitable for server-based applications that typically require application-level
    /// permissions to read and update files, retrieve user profiles, and more. With such an application, having each
    /// user grant consent is not necessary or possible because the app unattended background service.
    /// </summary>
    public sealed class ClientCredentials : IGrant, IDisposable
    {
        #region Class Variables
        private const int MinTokenRetryInSecs = 10;
        private const string Root = "rdp-credentials.client-credentials";
        #endregion

        #region Private Members
        /// <summary>
        /// RDP client_id (AKA Application ID, Username)
        /// </summary>
        private string Client_ID { get; set; }

        /// <summary>
        /// RDP client_secret (AKA Password)
        /// </summary>
        private string Client_Secret { get; set; }

        /// <summary>
        /// The client_credentials session instance
        /// </summary>
        private IPlatformSession Session { get; set; }
        private HttpClient _httpClient;
        private GrantRefresh Refresh;
        private bool Disposed;
        #endregion

        #region Private Class - Credentials
        /// <summary>
        /// Form fields for the token request. ToString masks the secret so the debug log never
        /// shows it; it reads the scope, client_id and grant_type keys, which AuthorizeUserAsync
        /// always adds.
        /// </summary>
        private sealed class Credentials : Dictionary<string, string>
        {
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("\tscope: " + this["scope"]);
                sb.AppendLine("\tclient_id: " + this["client_id"]);
                sb.AppendLine("\tclient_secret: ************");
                sb.AppendLine("\tgrant_type: " + this["grant_type"]);
                sb.AppendLine("}");

                return sb.ToString();
            }
        }
        #endregion class - Credentials

        #region Constructors
        /// <summary>
        /// Create a Read-Only instance of this class
        /// </summary>
        public ClientCredentials()
        {
        }
        #endregion

        #region Private Boolean Property - IsDefined
        /// <summary>
        /// IsDefined will check if we have a RDP client_id(AKA application
        /// id) or client_secret defined.
        /// </summary>
        private bool IsDefined
        {
            // True as soon as either value is set; an id without a secret still counts as defined.
            get { return Client_ID != null || Client_Secret != null; }
        }
        #endregion Private Boolean Property - IsDefined

        #region Private Async Task Methods
        /// <summary>
        /// Authorize and report the authenticated event async.
        /// </summary>
        private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
        {
            var result = await AuthorizeClientAsync(cancellationToken).ConfigureAwait(false);

            if (result)
            {
                Refresh.ReportSessionAuthenticatedEvent($"{Session} successfully authenticated");
            }

            return result;
        }

        /// <summary>
        /// Authorize the client credentials async.
        /// </summary>
        private async Task<bool> AuthorizeClientAsync(CancellationToken cancellationToken)
        {
            try
            {
                var response = await AuthorizeUserAsync(cancellationToken).ConfigureAwait(false);
                var result = await ProcessClientCredentialsResponseAsync(response).ConfigureAwait(false);
                // The response is disposed only after its content has been processed.
                response.Dispose();
                return result;
            }
            catch (Exception ex)
            {
                // The endpoint is attached to the exception data so callers can see where the
                // failure happened, or "null" if none was set; throw keeps the original stack
                // trace.
                ex.Data["AuthEndpoint"] = Refresh.AuthEndpoint?.ToString() ?? "null";
                logger.Warn($"ClientCredentials authentication failed for endpoint: {Refresh.AuthEndpoint}");
                throw;
            }
        }

        /// <summary>
        /// AuthorizeUserAsync
        /// </summary>
        private Task<HttpResponseMessage> AuthorizeUserAsync(
            CancellationToken cancellationToken)
        {
            // The id, secret and scope are read at request time, so values set through the fluent
            // methods after Init still apply.
            var credentials = new Credentials
            {
                { "grant_type", "client_credentials" },
                { "client_id", Client_ID },
                { "client_secret", Client_Secret },
                { "scope", ScopeServices }
            };

            // Skips building the credentials text when debug logging is off.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Sending Client Credentials request to: {Refresh.AuthEndpoint} using:\n{credentials}");
            }

            return Session.HttpDataRequestAsync(
                _httpClient,
                Refresh.AuthEndpoint,
                HttpMethod.Post,
                new FormUrlEncodedContent(credentials),
                null, null,
                cancellationToken);
        }

        private async Task<bool> ProcessClientCredentialsResponseAsync(HttpResponseMessage httpResponse)
        {
            var response = await Session.ProcessResponseContentAsync(httpResponse).ConfigureAwait(false);

            // A non-success status reports an authentication-failed event and returns false
            // instead of throwing.
            if (!response.IsSuccess)
            {
                logger.Warn("RDP Client Credentials Authorization failed with Status: {$status}", response.HttpStatus);
                Session.ReportSessionEvent(EventCode.SessionAuthenticationFailed, response.HttpStatus);
                return false;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"RDP Client Credentials Authorization succeeded. Status: {response.HttpStatus}.");
            }

            // Update the access-token
            Refresh.AccessToken = response.Data?.Raw["access_token"]?.ToString();

            // Update how long it takes for the access-token to expire
            var firstElement = response.Data.Raw["expires_in"] as JValue;
            // Without expires_in the token is still stored and true is returned; the previous
            // expiry value stays in Refresh.
            if (firstElement != null)
            {
                Refresh.TokenExpiryInSecs = firstElement.Value<double>();
                return true;
            }
            logger.Error("Authentication response appears to be invalid.  Expecting 'expires_in'.");
            return true; // AccessToken maybe delivered.
        }

        #endregion Private Methods

        #region Public (fluent) methods
        public ClientCredentials ClientID(string id)
        {
            Client_ID = id;
            return this;
        }

        public ClientCredentials ClientSecret(string secret)
        {
            Client_Secret = secret;
            return this;
        }

        public ClientCredentials Scope(string scope)
        {
            ScopeServices = scope;
            return this;
        }


        #endregion Public Methods

        #region Public IGrant Interface Methods
        bool IGrant.StreamRequiresRefresh
        {
            get { return IsDefined; }
        }
        string IGrant.AccessToken
        {
            get { return Refresh.AccessToken; }
        }
        bool IGrant.IsDefined
        {
            get { return IsDefined; }
        }
        Task<bool> IGrant.AuthorizeAsync(bool takeExclusiveControl, CancellationToken cancellationToken)
        {
            // Goes through AuthorizeAsync, so a successful call also reports the authenticated
            // event. takeExclusiveControl is not used.
            return AuthorizeAsync(cancellationToken);
        }
        /// <summary>
        /// Init must run before any other member, since Session, Refresh and the HTTP client are
        /// null until set here.
        /// </summary>
        void IGrant.Init(IPlatformSession session)
        {
            Session = session;
            var timeInSecs = Session.Configuration.SessionParam($"{Root}.token-refresh-retry-time-in-seconds", ClientCredentials.MinTokenRetryInSecs);
            // A configured retry time below ten seconds is raised to ten; 3 becomes 10, 30 stays
            // 30.
            timeInSecs = Math.Max(timeInSecs, ClientCredentials.MinTokenRetryInSecs);
            Refresh = new GrantRefresh(this, session, timeInSecs);
            _httpClient = new HttpClient();
        }

        Task<bool> IGrant.RefreshTokenAsync()
        {
            return AuthorizeAsync(CancellationToken.None); // Refresh should be safe with cancellations, Since internal refresh should not be cancelled
        }
        /// <summary>
        /// Revoke only stops the timers and never contacts the token service; it always returns
        /// true.
        /// </summary>
        Task<bool> IGrant.RevokeAsync()
        {
            if (Refresh.RefreshTimer.Enabled)
            {
                Refresh.RefreshTimer.Stop();
                Refresh.GrantTimer.Stop();
            }

            logger.Info("Session Revoke disable for Client Credentials");

            return Task.FromResult(true);
        }

        bool IGrant.RefreshStreamToken => false;
        string IGrant.OAuth => $"{Root}.auth";

        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Standard dispose class - here to hook GC
        /// </summary>
        internal void Dispose(bool disposing)
        {
            // The flag makes later calls no-ops, so the timers and HTTP client are released at
            // most once.
            if (!Disposed)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.Debug("Disposing ClientCredentials");
                }
                Refresh?.Dispose();
                _httpClient?.Dispose();

                Disposed = true;
            }
        }

        ~ClientCredentials()
        {
            Dispose(false);
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The secret is masked so this text never shows it.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine("ClientCredentials {");
            sb.AppendLine("\t\tClient ID: " + Client_ID);
            sb.AppendLine("\t\tClient Secret: ********");
            sb.AppendLine("\t\tScope: " + ScopeServices);
            sb.Append("\t}");

            return sb.ToString();
        }

        /// <summary>
        /// Scope sent when Scope is never called.
        /// </summary>
        private string ScopeServices { get; set; } = "trapi";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
