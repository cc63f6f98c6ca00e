// Stand-in for the data platform's OAuth2 token endpoint (POST /auth/oauth2/v1/token): client
// credentials, client assertion (signed JWT), password and refresh-token grants, checked against
// data/clients.json.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    /// <summary>
    /// TokenAsync reads the form and loads clients.json, using an empty object when it is not a
    /// JSON object. It then picks the grant from grant_type. client_credentials with either
    /// assertion field is checked as a signed JWT against the client's key file, and without one
    /// against the listed secret. password and refresh_token both need a listed app key and also
    /// return a new refresh token. Lifetimes come from the matched entry's expires_in, or else 600
    /// seconds.
    /// </summary>
    public static class Auth
    {
        public const string TokenPath = "/auth/oauth2/v1/token";
        private const string AssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
        private const double DefaultExpiresIn = 600;

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapPost(TokenPath, TokenAsync);
        }

        private static async Task<IResult> TokenAsync(HttpContext ctx, ServerState state)
        {
            if (!ctx.Request.HasFormContentType)
            {
                return OAuthError(400, "invalid_request", "The request body must be application/x-www-form-urlencoded");
            }
            var form = await ctx.Request.ReadFormAsync().ConfigureAwait(false);
            string Field(string name) => form.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v) ? v.ToString() : null;

            var clients = state.Data("clients.json") as JObject ?? new JObject();
            var scope = Field("scope") ?? "trapi";

            switch (Field("grant_type"))
            {
                case null:
                    return OAuthError(400, "invalid_request", "grant_type is required");

                case "client_credentials" when Field("client_assertion_type") != null || Field("client_assertion") != null:
                {
                    var clientId = Field("client_id");
                    if (Field("client_assertion_type") != AssertionType || Field("client_assertion") == null)
                    {
                        return OAuthError(400, "invalid_request", $"client_assertion_type must be {AssertionType} with a client_assertion");
                    }
                    var client = Find(clients["assertion-clients"], "client_id", clientId);
                    if (client == null)
                    {
                        return OAuthError(401, "invalid_client", $"Unknown client: {clientId}");
                    }
                    var jwkPath = Path.Combine(state.DataDir, (string)client["jwk"]);
                    var jwk = JObject.Parse(File.ReadAllText(jwkPath));
                    var ownAudience = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
                    bool AudienceOk(string aud) =>
                        string.Equals(aud.TrimEnd('/'), ownAudience.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ||
                        (client["audience"] as JArray)?.Any(a => string.Equals((string)a, aud, StringComparison.OrdinalIgnoreCase)) == true;

                    var why = Jwt.Verify(Field("client_assertion"), jwk, clientId, AudienceOk, DateTimeOffset.UtcNow);
                    if (why != null)
                    {
                        return OAuthError(401, "invalid_client", why);
                    }
                    return Issued(state.Tokens.Issue(clientId, "client_assertion", scope, ExpiresIn(client)), null);
                }

                case "client_credentials":
                {
                    // Client credentials are read only from the form. This stub never looks at the
                    // Authorization header, so a client sending its id and secret by HTTP Basic,
                    // which OAuth 2.0 servers must accept, gets invalid_request.
                    var clientId = Field("client_id");
                    var secret = Field("client_secret");
                    if (clientId == null || secret == null)
                    {
                        return OAuthError(400, "invalid_request", "client_id and client_secret are required");
                    }
                    var client = Find(clients["clients"], "client_id", clientId);
                    if (client == null || (string)client["client_secret"] != secret)
                    {
                        return OAuthError(401, "invalid_client", "Invalid client_id or client_secret");
                    }
                    return Issued(state.Tokens.Issue(clientId, "client_credentials", scope, ExpiresIn(client)), null);
                }

                case "password":
                {
                    var username = Field("username");
                    var password = Field("password");
                    var appKey = Field("client_id");
                    if (username == null || password == null || appKey == null)
                    {
                        return OAuthError(400, "invalid_request", "username, password and client_id are required");
                    }
                    if (!IsAppKey(clients, appKey))
                    {
                        return OAuthError(401, "invalid_client", $"Unknown client_id (app key): {appKey}");
                    }
                    var user = Find(clients["users"], "username", username);
                    if (user == null || (string)user["password"] != password)
                    {
                        return OAuthError(400, "invalid_grant", "Invalid username or password");
                    }
                    var refresh = state.Tokens.IssueRefresh(username, scope, (double?)user["refresh_expires_in"] ?? 3600);
                    return Issued(state.Tokens.Issue(username, "password", scope, ExpiresIn(user)), refresh.Token);
                }

                case "refresh_token":
                {
                    var username = Field("username");
                    var appKey = Field("client_id");
                    if (Field("refresh_token") == null || appKey == null)
                    {
                        return OAuthError(400, "invalid_request", "refresh_token and client_id are required");
                    }
                    if (!IsAppKey(clients, appKey))
                    {
                        return OAuthError(401, "invalid_client", $"Unknown client_id (app key): {appKey}");
                    }
                    var old = state.Tokens.TakeRefresh(Field("refresh_token"));
                    if (old == null || (username != null && username != old.Subject))
                    {
                        return OAuthError(400, "invalid_grant", "Invalid or expired refresh_token");
                    }
                    var user = Find(clients["users"], "username", old.Subject);
                    var refresh = state.Tokens.IssueRefresh(old.Subject, old.Scope, (double?)user?["refresh_expires_in"] ?? 3600);
                    return Issued(state.Tokens.Issue(old.Subject, "refresh_token", old.Scope, ExpiresIn(user)), refresh.Token);
                }

                default:
                    return OAuthError(400, "unsupported_grant_type", $"Unsupported grant_type: {Field("grant_type")}");
            }
        }

        public static bool IsAppKey(JObject clients, string appKey)
        {
            return (clients["app-keys"] as JArray)?.Any(k => (string)k == appKey) == true;
        }

        private static JObject Find(JToken list, string key, string value)
        {
            return (list as JArray)?.OfType<JObject>().FirstOrDefault(o => value != null && (string)o[key] == value);
        }

        private static double ExpiresIn(JObject entry) => (double?)entry?["expires_in"] ?? DefaultExpiresIn;

        private static IResult Issued(TokenInfo token, string refreshToken)
        {
            var body = new JObject
            {
                ["access_token"] = token.Token,
                ["expires_in"] = (long)Math.Round((token.ExpiresUtc - DateTime.UtcNow).TotalSeconds),
                ["token_type"] = "Bearer",
                ["scope"] = token.Scope
            };
            if (refreshToken != null)
            {
                body["refresh_token"] = refreshToken;
            }
            return Reply.Json(body);
        }

        private static IResult OAuthError(int status, string error, string description)
        {
            return Reply.Json(new JObject { ["error"] = error, ["error_description"] = description }, status);
        }
    }
}
