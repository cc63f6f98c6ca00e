// Stand-in for the cloud message queue service (SQS JSON protocol, POST / with X-Amz-Target) for the
// two calls the queue subscriber makes: AmazonSQS.ReceiveMessage (long polling, visibility timeout)
// and AmazonSQS.DeleteMessage (by receipt handle). The SigV4 signature is not verified; the access key
// id and session token must be ones CloudCredentials.cs issued for the queue and not yet expired.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class Sqs
    {
        private const string ContentType = "application/x-amz-json-1.0";
        private const int DefaultVisibilitySecs = 30;

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapPost("/", HandleAsync);
        }

        private static async Task HandleAsync(HttpContext ctx, ServerState state)
        {
            string target = ctx.Request.Headers["X-Amz-Target"];
            var body = await Reply.ReadJsonAsync(ctx.Request).ConfigureAwait(false) as JObject ?? new JObject();
            var sub = QueueSubscriptions.Store(state).Values.FirstOrDefault(s => s.QueueUrl == (string)body["QueueUrl"]);
            if (sub == null)
            {
                await WriteAsync(ctx, 400, Error("QueueDoesNotExist", "The specified queue does not exist.")).ConfigureAwait(false);
                return;
            }
            var key = Regex.Match(ctx.Request.Headers.Authorization.ToString(), @"Credential=([^/,\s]+)/").Groups[1].Value;
            if (!sub.Keys.TryGetValue(key, out var issued) || issued.Token != ctx.Request.Headers["X-Amz-Security-Token"])
            {
                await WriteAsync(ctx, 403, Error("InvalidClientTokenId", "The security token included in the request is invalid.")).ConfigureAwait(false);
                return;
            }
            if (DateTime.UtcNow >= issued.ExpiresUtc)
            {
                await WriteAsync(ctx, 403, Error("ExpiredToken", "The security token included in the request is expired.")).ConfigureAwait(false);
                return;
            }

            switch (target)
            {
                case "AmazonSQS.ReceiveMessage":
                    await WriteAsync(ctx, 200, await ReceiveAsync(ctx, sub, body).ConfigureAwait(false)).ConfigureAwait(false);
                    break;
                case "AmazonSQS.DeleteMessage":
                    bool deleted;
                    lock (sub.Messages)
                    {
                        deleted = sub.Messages.RemoveAll(m => m.ReceiptHandle != null && m.ReceiptHandle == (string)body["ReceiptHandle"]) > 0;
                    }
                    await WriteAsync(ctx, deleted ? 200 : 400, deleted ? new JObject()
                        : Error("ReceiptHandleIsInvalid", $"The input receipt handle \"{body["ReceiptHandle"]}\" is not a valid receipt handle.")).ConfigureAwait(false);
                    break;
                default:
                    await WriteAsync(ctx, 400, Error("UnsupportedOperation", $"Unsupported operation: {target}")).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Up to MaxNumberOfMessages (1..10, default 1) visible messages, oldest first, each hidden
        /// for VisibilityTimeout seconds under a new receipt handle; waits up to WaitTimeSeconds for one.
        /// </summary>
        private static async Task<JObject> ReceiveAsync(HttpContext ctx, QueueSubscriptions.Subscription sub, JObject body)
        {
            // Out-of-range MaxNumberOfMessages and WaitTimeSeconds are clamped silently here (15
            // becomes 10, 30 becomes 20), whereas SQS rejects values outside 1..10 and 0..20 as
            // invalid parameters.
            int max = Math.Clamp((int?)body["MaxNumberOfMessages"] ?? 1, 1, 10);
            // Any VisibilityTimeout is taken as given, with no range check, whereas SQS accepts
            // only 0 to 43200 seconds. A negative value gives a VisibleUtc in the past, so the
            // message is visible again at once.
            int visibility = (int?)body["VisibilityTimeout"] ?? DefaultVisibilitySecs;
            var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp((int?)body["WaitTimeSeconds"] ?? 0, 0, 20));
            var messages = new JArray();
            while (true)
            {
                var now = DateTime.UtcNow;
                lock (sub.Messages)
                {
                    foreach (var m in sub.Messages.Where(m => m.VisibleUtc <= now).Take(max))
                    {
                        m.ReceiptHandle = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                        m.VisibleUtc = now.AddSeconds(visibility);
                        messages.Add(new JObject
                        {
                            ["MessageId"] = m.MessageId,
                            ["ReceiptHandle"] = m.ReceiptHandle,
                            ["MD5OfBody"] = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(m.Body))),
                            ["Body"] = m.Body
                        });
                    }
                }
                if (messages.Count > 0 || now >= deadline || ctx.RequestAborted.IsCancellationRequested)
                {
                    return new JObject { ["Messages"] = messages };
                }
                try
                {
                    await Task.Delay(100, ctx.RequestAborted).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        private static JObject Error(string code, string message) =>
            new JObject { ["__type"] = "com.amazonaws.sqs#" + code, ["message"] = message };

        private static async Task WriteAsync(HttpContext ctx, int status, JObject reply)
        {
            if (ctx.RequestAborted.IsCancellationRequested)
            {
                return;
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = ContentType;
            ctx.Response.Headers["x-amzn-RequestId"] = Guid.NewGuid().ToString();
            await ctx.Response.WriteAsync(reply.ToString(Formatting.None)).ConfigureAwait(false);
        }
    }
}
