// Stand-in for the data platform's token service state: the access tokens (and refresh tokens) it
// has issued with their expiry, and the bearer check every protected endpoint makes.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace MELTANO.StandIn.Server
{
    public sealed class TokenInfo
    {
        public string Token { get; set; }
        /// <summary>client id, user name or app key the token was issued to.</summary>
        public string Subject { get; set; }
        /// <summary>"client_credentials", "client_assertion", "password", "refresh_token" or "handshake".</summary>
        public string Grant { get; set; }
        public string Scope { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public bool IsExpired => DateTime.UtcNow >= ExpiresUtc;
    }

    public sealed class TokenStore
    {
        private readonly ConcurrentDictionary<string, TokenInfo> _access = new ConcurrentDictionary<string, TokenInfo>();
        private readonly ConcurrentDictionary<string, TokenInfo> _refresh = new ConcurrentDictionary<string, TokenInfo>();

        public TokenInfo Issue(string subject, string grant, string scope, double expiresInSecs)
        {
            var info = new TokenInfo
            {
                Token = NewToken(),
                Subject = subject,
                Grant = grant,
                Scope = scope,
                ExpiresUtc = DateTime.UtcNow.AddSeconds(expiresInSecs)
            };
            _access[info.Token] = info;
            return info;
        }

        /// <summary>A refresh token for the password grant; it lives as long as given.</summary>
        public TokenInfo IssueRefresh(string subject, string scope, double expiresInSecs)
        {
            var info = new TokenInfo
            {
                Token = NewToken(),
                Subject = subject,
                Grant = "refresh_token",
                Scope = scope,
                ExpiresUtc = DateTime.UtcNow.AddSeconds(expiresInSecs)
            };
            _refresh[info.Token] = info;
            return info;
        }

        /// <summary>A refresh token is used once: taking it removes it.</summary>
        public TokenInfo TakeRefresh(string token)
        {
            if (token != null && _refresh.TryRemove(token, out var info) && !info.IsExpired)
            {
                return info;
            }
            return null;
        }

        /// <summary>The token's info when known and not expired, else null.</summary>
        public TokenInfo Validate(string token)
        {
            if (token != null && _access.TryGetValue(token, out var info) && !info.IsExpired)
            {
                return info;
            }
            return null;
        }

        public bool IsKnown(string token) => token != null && _access.ContainsKey(token);

        private static string NewToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>
    /// The bearer check for protected endpoints: 401 when the Authorization header is missing, not a
    /// Bearer token, unknown or expired. Requests through the desktop proxy that carry an app key
    /// which completed the handshake pass too (the proxy adds its own token upstream).
    /// </summary>
    public static class Bearer
    {
        public const string ItemKey = "standin.token";

        /// <summary>Returns null when authorized (the TokenInfo is in HttpContext.Items[ItemKey]), else the 401 reply.</summary>
        public static IResult Check(HttpContext ctx)
        {
            if (ctx.Items.ContainsKey(ItemKey))
            {
                return null;
            }
            var state = ctx.RequestServices.GetRequiredService<ServerState>();
            string header = ctx.Request.Headers.Authorization;
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                if (Proxy.IsProxyRequest(ctx) && Proxy.AppKeyInfo(ctx, state) is TokenInfo viaProxy)
                {
                    ctx.Items[ItemKey] = viaProxy;
                    return null;
                }
                return Unauthorized(ctx, "No access token in the Authorization header");
            }
            var token = header.Substring("Bearer ".Length).Trim();
            var info = state.Tokens.Validate(token);
            if (info == null)
            {
                return Unauthorized(ctx, state.Tokens.IsKnown(token) ? "Token expired" : "Invalid access token");
            }
            ctx.Items[ItemKey] = info;
            return null;
        }

        /// <summary>Adds the bearer check to an endpoint or a group: <c>app.MapGet(...).RequireBearer();</c></summary>
        public static TBuilder RequireBearer<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        {
            builder.AddEndpointFilter(async (context, next) => Check(context.HttpContext) ?? await next(context));
            return builder;
        }

        private static IResult Unauthorized(HttpContext ctx, string message)
        {
            ctx.Response.Headers.WWWAuthenticate = "Bearer";
            return Reply.Error(StatusCodes.Status401Unauthorized, message);
        }
    }
}
