/*
 * Gets platform session tokens by posting the user name, password and the session's app key as a
 * form to the token endpoint held by GrantRefresh. IGrant.Init must run first: it stores the
 * session and creates the GrantRefresh and the HTTP client that AuthorizeUserAsync uses. Each
 * authorize or refresh posts the form, then ProcessResponseAsync puts the access token and expiry
 * into GrantRefresh and returns whether the status was a success.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json.Linq;
using static MELTANO.Data.Core.Session;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// OAuth2.0 Resource Owner Password Credentials grant (Section 4.3 of RFC 6749).
    ///
    /// The user name (machine ID) and password are sent to the token endpoint together with the
    /// session's app key as client_id. The token is renewed the same way before it expires.
    /// </summary>
    public sealed class GrantPassword : IGrant, IDisposable
    {
        #region Class Variables
        /// <summary>
        /// Lower bound on the refresh retry interval; a configured value of 3 is raised to 10.
        /// </summary>
        private const int MinTokenRetryInSecs = 10;
        /// <summary>
        /// Config prefix for this grant's settings, used for the retry time and the OAuth key.
        /// </summary>
        private const string Root = "rdp-credentials.password-grant";
        private const string ScopeServices = "trapi";
        #endregion

        #region Private Members
        private string Username { get; set; }

        private string UserPassword { get; set; }

        private IPlatformSession Session { get; set; }
        private HttpClient _httpClient;
        private GrantRefresh Refresh;
        private bool Disposed;
        #endregion

        /// <summary>
        /// Form fields for the token request. ToString masks the password.
        /// </summary>
        private sealed class Credentials : Dictionary<string, string>
        {
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("\tscope: " + this["scope"]);
                sb.AppendLine("\tclient_id: " + this["client_id"]);
                sb.AppendLine("\tusername: " + this["username"]);
                sb.AppendLine("\tpassword: ************");
                sb.AppendLine("\tgrant_type: " + this["grant_type"]);
                sb.AppendLine("}");

                return sb.ToString();
            }
        }

        /// <summary>
        /// Either value alone is enough, so a grant with only a user name counts as defined.
        /// </summary>
        private bool IsDefined => Username != null || UserPassword != null;

        #region Public (fluent) methods
        public GrantPassword UserName(string username)
        {
            Username = username;
            return this;
        }

        public GrantPassword Password(string password)
        {
            UserPassword = password;
            return this;
        }
        #endregion

        /// <summary>
        /// Needs Init to have run. Request exceptions are tagged with the endpoint in
        /// Exception.Data, logged and rethrown, while a non-success status returns false instead.
        /// </summary>
        private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
        {
            bool result;
            try
            {
                using (var response = await AuthorizeUserAsync(cancellationToken).ConfigureAwait(false))
                {
                    result = await ProcessResponseAsync(response).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                ex.Data["AuthEndpoint"] = Refresh.AuthEndpoint?.ToString() ?? "null";
                logger.Warn($"Password grant authentication failed for endpoint: {Refresh.AuthEndpoint}");
                throw;
            }

            if (result)
            {
                // The authenticated event is raised only after a success status.
                Refresh.ReportSessionAuthenticatedEvent($"{Session} successfully authenticated");
            }
            return result;
        }

        private Task<HttpResponseMessage> AuthorizeUserAsync(CancellationToken cancellationToken)
        {
            // client_id comes from the session definition's app key.
            var credentials = new Credentials
            {
                { "grant_type", "password" },
                { "username", Username },
                { "password", UserPassword },
                { "client_id", Session.Definition.AppKey },
                { "scope", ScopeServices }
            };

            // The form is formatted only when debug logging is on.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Sending Password grant request to: {Refresh.AuthEndpoint} using:\n{credentials}");
            }

            // The caller disposes the returned response, which AuthorizeAsync does with its using
            // block.
            return Session.HttpDataRequestAsync(
                _httpClient,
                Refresh.AuthEndpoint,
                HttpMethod.Post,
                new FormUrlEncodedContent(credentials),
                null, null,
                cancellationToken);
        }

        private async Task<bool> ProcessResponseAsync(HttpResponseMessage httpResponse)
        {
            var response = await Session.ProcessResponseContentAsync(httpResponse).ConfigureAwait(false);

            if (!response.IsSuccess)
            {
                logger.Warn("RDP Password grant Authorization failed with Status: {$status}", response.HttpStatus);
                // The failure event carries the HTTP status object.
                Session.ReportSessionEvent(EventCode.SessionAuthenticationFailed, response.HttpStatus);
                return false;
            }

            // access_token is taken as text; with no such field the token becomes null.
            Refresh.AccessToken = response.Data?.Raw["access_token"]?.ToString();

            // expires_in must be a scalar; otherwise an error is logged, the earlier expiry stays
            // in GrantRefresh and the call still returns true.
            if (response.Data.Raw["expires_in"] is JValue expiresIn)
            {
                Refresh.TokenExpiryInSecs = expiresIn.Value<double>();
            }
            else
            {
                logger.Error("Authentication response appears to be invalid.  Expecting 'expires_in'.");
            }
            return true;
        }

        #region IGrant
        bool IGrant.StreamRequiresRefresh => IsDefined;

        string IGrant.AccessToken => Refresh.AccessToken;

        bool IGrant.IsDefined => IsDefined;

        Task<bool> IGrant.AuthorizeAsync(bool takeExclusiveControl, CancellationToken cancellationToken)
        {
            return AuthorizeAsync(cancellationToken);
        }

        void IGrant.Init(IPlatformSession session)
        {
            Session = session;
            // Falls back to 10 when the key is absent.
            var timeInSecs = Session.Configuration.SessionParam($"{Root}.token-refresh-retry-time-in-seconds", MinTokenRetryInSecs);
            Refresh = new GrantRefresh(this, session, Math.Max(timeInSecs, MinTokenRetryInSecs));
            // Created here, so Dispose frees it only after Init.
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// A refresh repeats the full password grant without cancellation; no refresh token is
        /// used.
        /// </summary>
        Task<bool> IGrant.RefreshTokenAsync()
        {
            return AuthorizeAsync(CancellationToken.None);
        }

        /// <summary>
        /// Stops the timers; the token service is not contacted.
        /// </summary>
        Task<bool> IGrant.RevokeAsync()
        {
            Refresh.RefreshTimer.Stop();
            Refresh.GrantTimer.Stop();
            return Task.FromResult(true);
        }

        bool IGrant.RefreshStreamToken => false;

        string IGrant.OAuth => $"{Root}.auth";
        #endregion

        public void Dispose()
        {
            if (!Disposed)
            {
                // Refresh and the client exist only after Init, hence the null checks.
                Refresh?.Dispose();
                _httpClient?.Dispose();
                Disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The password is masked so this text never shows it.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("GrantPassword {");
            sb.AppendLine("\t\tUser name: " + Username);
            sb.AppendLine("\t\tPassword: ********");
            sb.Append("\t}");
            return sb.ToString();
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
