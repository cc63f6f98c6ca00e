using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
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
    public sealed class ClientAssertion : IGrant, IDisposable
    {
        #region Class Variables
        /// <summary>
        /// Lower bound for the token refresh retry time, applied in Init.
        /// </summary>
        private const int MinTokenRetryInSecs = 10;
        private const int ClientJWT_ExpiredInSecs = 3600; // inSecs = 1 hour 
        /// <summary>
        /// Sent as client_assertion_type so the token service reads client_assertion as a signed
        /// JWT instead of a secret.
        /// </summary>
        private const string ClientAssertionValue = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
        private const string Root = "rdp-credentials.client-assertion";
        #endregion

        #region Private Members
        /// <summary>
        /// RDP client_id (AKA Application ID, Username)
        /// </summary>
        private string Client_ID { get; set; }

        private JObject _jwkValue;
        private string _jwkFilename;

        /// <summary>
        /// The client_credentials session instance
        /// </summary>
        private IPlatformSession Session { get; set; }
        private HttpClient _httpClient;
        private GrantRefresh Refresh;
        /// <summary>
        ///  Audience for the JWT. To validate that the JWT was sent
        /// specifically for an authorization server, each authorization server is expected to identify itself with a value
        /// that the client can use as an audience for a JWT.  The token URL of the authorization server
        /// is the value of the audience that should be used.
        /// </summary>
        private string _audience;
        private bool Disposed;
        #endregion

        #region Private Class - Credentials
        /// <summary>
        /// Form fields for the token request. ToString masks the assertion so the debug log never
        /// shows the signed token; it reads the scope, client_id and grant_type keys, which
        /// AuthorizeUserAsync always adds.
        /// </summary>
        private sealed class Credentials : Dictionary<string, string>
        {
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("\tScope: " + this["scope"]);
                sb.AppendLine("\tClient ID: " + this["client_id"]);
                sb.AppendLine("\tClient Assertion: ************");
                sb.AppendLine("\tGrant Type: " + this["grant_type"]);
                sb.AppendLine("}");

                return sb.ToString();
            }
        }
        #endregion class - Credentials

        #region Constructors
        /// <summary>
        /// Create a Read-Only instance of this class
        /// </summary>
        public ClientAssertion()
        {
        }
        #endregion

        #region Private Boolean Property - IsDefined
        /// <summary>
        /// IsDefined will check if we have a RDP client_id(AKA application
        /// id) or a JWK defined.
        /// </summary>
        private bool IsDefined
        {
            get
            {
                // True as soon as any one of the three is set; an id with no key still counts as
                // defined.
                return Client_ID != null || _jwkValue != null || _jwkFilename != null;
            }
        }

        #endregion Private Internal Boolean Property - IsDefined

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
                var result = await ProcessClientAssertionResponseAsync(response).ConfigureAwait(false);
                response.Dispose();
                return result;
            }
            catch (Exception ex)
            {
                // The endpoint is attached to the exception data so callers can see where the
                // failure happened, or "null" if none was set; throw keeps the original stack
                // trace.
                ex.Data["AuthEndpoint"] = Refresh.AuthEndpoint?.ToString() ?? "null";
                logger.Warn($"ClientAssertion authentication failed for endpoint: {Refresh.AuthEndpoint}");
                throw;
            }
        }

        /// <summary>
        /// AuthorizeUserAsync
        /// </summary>
        private Task<HttpResponseMessage> AuthorizeUserAsync(
            CancellationToken cancellationToken)
        {
            // A new assertion is signed for every request, timed refreshes included, so iat always
            // reflects the time of sending.
            var credentials = new Credentials
            {
                { "grant_type", "client_credentials" },
                { "client_id", Client_ID },
                { "client_assertion_type", ClientAssertionValue},
                { "client_assertion", GenerateClientAssertion() },
                { "scope", ScopeServices }
            };

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Sending Client Assertion request to: {Refresh.AuthEndpoint} using:\n{credentials}");
            }

            return Session.HttpDataRequestAsync(
                _httpClient,
                Refresh.AuthEndpoint,
                HttpMethod.Post,
                new FormUrlEncodedContent(credentials),
                null, null,
                cancellationToken);
        }

        private string GenerateClientAssertion()
        {
            var unixTimeNow = DateTimeOffset.Now.ToUnixTimeSeconds();
            // The assertion lives one hour: with iat 1,700,000,000 the exp claim is 1,700,003,600.
            var unixTimeExpiry = unixTimeNow + ClientJWT_ExpiredInSecs;

            try
            {
                // iss and sub both carry the client id; aud is the audience-url read in Init, an
                // empty string when unset. iat and exp are typed as integers so the handler writes
                // them as JSON numbers.
                var claims = new[] {
                    new Claim("iss", Client_ID),
                    new Claim("sub", Client_ID),
                    new Claim("aud", _audience),
                    new Claim("iat",unixTimeNow.ToString(), "http://www.w3.org/2001/XMLSchema#integer"),
                    new Claim("exp",unixTimeExpiry.ToString(),"http://www.w3.org/2001/XMLSchema#integer")
                };

                JsonWebKey jwkValue = null;
                // The inline key wins when both are set. The file is read and parsed on every
                // call, so a changed key file takes effect at the next request.
                if (_jwkValue != null)
                {
                    jwkValue = new JsonWebKey(_jwkValue.ToString());
                }
                else if (_jwkFilename != null)
                {
                    jwkValue = new JsonWebKey(JObject.Parse(System.IO.File.ReadAllText(_jwkFilename)).ToString());
                }
                else
                {
                    throw new System.InvalidOperationException("JWK value must be defined for Client Assertion to enable token creation");
                }

                // The algorithm comes from the key's own alg value, so the key must name one.
                var creds = new SigningCredentials(jwkValue, jwkValue.Alg);
                // Expiry and not-before are passed as null so the exp claim above is the only
                // lifetime the token carries.
                var token = new JwtSecurityToken(claims: claims, expires: null, notBefore: null, signingCredentials: creds);
                var tokenString = new JwtSecurityTokenHandler().WriteToken(token);

                return tokenString;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to generate client assertion");
                throw;
            }
        }

        private async Task<bool> ProcessClientAssertionResponseAsync(HttpResponseMessage httpResponse)
        {
            // A non-success status reports an authentication-failed event and returns false
            // instead of throwing.
            var response = await Session.ProcessResponseContentAsync(httpResponse).ConfigureAwait(false);

            if (!response.IsSuccess)
            {
                logger.Warn("RDP Client Assertion Authorization failed with Status: {$status}", response.HttpStatus);
                Session.ReportSessionEvent(EventCode.SessionAuthenticationFailed, response.HttpStatus);
                return false;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"RDP Client Assertion Authorization succeeded. Status: {response.HttpStatus}.");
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
        public ClientAssertion ClientID(string id)
        {
            Client_ID = id;
            return this;
        }

        public ClientAssertion JsonWebKey(JObject jwk)
        {
            _jwkValue = jwk;
            return this;
        }

        public ClientAssertion JWKFilename(string fname)
        {
            _jwkFilename = fname;
            return this;
        }

        public ClientAssertion Scope(string scope)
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
        /// <summary>
        /// Goes through AuthorizeAsync, so a successful call also reports the authenticated
        /// event and arms the refresh timer. takeExclusiveControl is not used.
        /// </summary>
        Task<bool> IGrant.AuthorizeAsync(bool takeExclusiveControl, CancellationToken cancellationToken)
        {
            return AuthorizeAsync(cancellationToken);
        }
        /// <summary>
        /// Init must run before any other member, since Session, Refresh, the audience and the HTTP
        /// client are null until set here.
        /// </summary>
        void IGrant.Init(IPlatformSession session)
        {
            Session = session;
            var timeInSecs = Session.Configuration.SessionParam("rdp-credentials.client-assertion.token-refresh-retry-time-in-seconds", ClientAssertion.MinTokenRetryInSecs);
            // A configured retry time below ten seconds is raised to ten; 3 becomes 10, 30 stays
            // 30.
            timeInSecs = Math.Max(timeInSecs, ClientAssertion.MinTokenRetryInSecs);
            _audience = Session.Configuration.SessionParam($"rdp-credentials.client-assertion.audience-url", "");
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

            logger.Info("Session Revoke disable for Client Assertion");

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

        ~ClientAssertion() {
            Dispose(false);
        }

        #endregion

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private string ScopeServices { get; set; } = "trapi";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
