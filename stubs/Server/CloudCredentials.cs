// Stand-in for the data platform's cloud-credentials service (GET /auth/cloud-credentials/v1/?endpoint=):
// issues short-lived SQS keys for a queue of one of the caller's subscriptions (QueueSubscriptions.cs);
// Sqs.cs accepts only keys issued here for that queue.
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    /// <summary>
    /// Issues credentials for a queue URL only to the bearer whose subscription has that URL. Each
    /// access key id is random and is stored on that subscription with its session token and a
    /// one-hour expiry. The random secret key is returned but not stored.
    /// </summary>
    public static class CloudCredentials
    {
        public const string Url = "/auth/cloud-credentials/v1";
        private const double LifetimeSecs = 3600;

        public static void Map(IEndpointRouteBuilder app)
        {
            // Routing ignores a trailing slash, so this serves ".../v1/" as well.
            app.MapGet(Url, (HttpContext ctx, ServerState state) => Issue(ctx, state)).RequireBearer();
        }

        private static IResult Issue(HttpContext ctx, ServerState state)
        {
            string endpoint = ctx.Request.Query["endpoint"];
            if (string.IsNullOrEmpty(endpoint))
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "endpoint is required");
            }
            var owner = ((TokenInfo)ctx.Items[Bearer.ItemKey]).Subject;
            var sub = QueueSubscriptions.Store(state).Values.FirstOrDefault(s => s.QueueUrl == endpoint && s.Owner == owner);
            if (sub == null)
            {
                return Reply.Error(StatusCodes.Status404NotFound, $"No queue of yours at {endpoint}");
            }
            var accessKeyId = "ASIA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            var sessionToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
            var expires = DateTime.UtcNow.AddSeconds(LifetimeSecs);
            sub.Keys[accessKeyId] = (sessionToken, expires);
            return Reply.Json(new JObject
            {
                ["endpoint"] = sub.QueueUrl,
                ["credentials"] = new JObject
                {
                    ["accessKeyId"] = accessKeyId,
                    ["secretKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)),
                    ["sessionToken"] = sessionToken,
                    ["expiration"] = expires.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                }
            });
        }
    }
}
