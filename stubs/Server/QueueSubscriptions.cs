// Stand-in for the data platform's news-headline alert subscriptions
// (/message-services/v1/news-headlines/subscriptions): create with a filter, list, get by
// subscriptionID, delete one or all. Each subscription owns a queue on this server (served by Sqs.cs,
// its keys by CloudCredentials.cs) that holds, oldest first, the headlines of data/news.json its filter
// matches, each AES-GCM encrypted with the subscription's cryptographyKey.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class QueueSubscriptions
    {
        public const string Url = "/message-services/v1/news-headlines/subscriptions";
        public const string TransportType = "AWS-SQS";
        private const string Account = "000000000000";
        private static readonly ConditionalWeakTable<ServerState, ConcurrentDictionary<string, Subscription>> Stores =
            new ConditionalWeakTable<ServerState, ConcurrentDictionary<string, Subscription>>();

        /// <summary>One queue: its messages in order, and the SQS keys issued for it.</summary>
        public sealed class Subscription
        {
            public string Id { get; set; }
            public string Owner { get; set; }
            public string QueueUrl { get; set; }
            public JObject Details { get; set; }
            public List<SqsMessage> Messages { get; } = new List<SqsMessage>();
            /// <summary>accessKeyId -> (sessionToken, expiry).</summary>
            public ConcurrentDictionary<string, (string Token, DateTime ExpiresUtc)> Keys { get; } =
                new ConcurrentDictionary<string, (string, DateTime)>();
        }

        public sealed class SqsMessage
        {
            public string MessageId { get; set; }
            public string Body { get; set; }
            public string ReceiptHandle { get; set; }
            public DateTime VisibleUtc { get; set; }
        }

        public static ConcurrentDictionary<string, Subscription> Store(ServerState state) => Stores.GetOrCreateValue(state);

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapPost(Url, CreateAsync).RequireBearer();
            app.MapGet(Url, (HttpContext ctx, ServerState state) => List(ctx, state)).RequireBearer();
            app.MapDelete(Url, (HttpContext ctx, ServerState state) => Delete(ctx, state)).RequireBearer();
            CloudCredentials.Map(app);
            Sqs.Map(app);
        }

        private static string Owner(HttpContext ctx) => ((TokenInfo)ctx.Items[Bearer.ItemKey]).Subject;

        private static async Task<IResult> CreateAsync(HttpContext ctx, ServerState state)
        {
            var body = await Reply.ReadJsonAsync(ctx.Request).ConfigureAwait(false) as JObject;
            if (body == null)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "The request body must be a JSON object");
            }
            var transport = (string)body["transport"]?["transportType"];
            if (transport != TransportType)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, $"Unsupported transportType: {transport}");
            }
            var filter = body["filter"];
            var stories = News.Stories(state).ToList();
            var matched = new List<JObject>();
            foreach (var story in stories)
            {
                var match = Matches(story, filter);
                if (match == null)
                {
                    return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid filter: {filter?.ToString(Formatting.None)}");
                }
                if (match == true)
                {
                    matched.Add(story);
                }
            }

            var id = Guid.NewGuid().ToString();
            var key = RandomNumberGenerator.GetBytes(32);
            var host = state.HttpsPort > 0 ? $"https://localhost:{state.HttpsPort}" : $"http://127.0.0.1:{state.HttpPort}";
            // Unlike the platform, whose AWS-SQS transport hands out a queue on an Amazon SQS
            // host, the endpoint given here is on this server itself, on HTTPS when that port is
            // on and on HTTP otherwise, so a client's queue calls must come back to this process.
            var sub = new Subscription { Id = id, Owner = Owner(ctx), QueueUrl = $"{host}/{Account}/news-headlines-{id}" };
            sub.Details = new JObject
            {
                ["subscriptionID"] = id,
                ["userID"] = sub.Owner,
                ["filter"] = filter?.DeepClone(),
                ["payloadVersion"] = body["payloadVersion"] ?? "2.0",
                ["transportInfo"] = new JObject
                {
                    ["transportType"] = TransportType,
                    ["endpoint"] = sub.QueueUrl,
                    ["cryptographyKey"] = Convert.ToBase64String(key)
                }
            };
            int seq = 0;
            // Unlike a live alert subscription, which delivers headlines as they are published,
            // the queue is filled here at creation time with every stored headline the filter
            // matches. The headlines are sorted by versionCreated compared as ordinal strings, and
            // sourceSeqNo runs 1, 2, 3 in that order.
            foreach (var story in matched.OrderBy(s => (string)s["versionCreated"], StringComparer.Ordinal))
            {
                var message = Message(state, sub, story, ++seq);
                sub.Messages.Add(new SqsMessage { MessageId = Guid.NewGuid().ToString(), Body = Encrypt(key, seq, message.ToString(Formatting.None)) });
            }
            Store(state)[id] = sub;
            return Reply.Json(sub.Details, StatusCodes.Status201Created);
        }

        /// <summary>Every subscription of the caller, or those named by subscriptionID.</summary>
        private static IResult List(HttpContext ctx, ServerState state)
        {
            var ids = ctx.Request.Query["subscriptionID"];
            var owner = Owner(ctx);
            var subs = Store(state).Values.Where(s => s.Owner == owner && (ids.Count == 0 || ids.Contains(s.Id)));
            return Reply.Json(new JObject { ["subscriptions"] = new JArray(subs.Select(s => s.Details)) });
        }

        /// <summary>One subscription by subscriptionID (404 when the caller has none), or all of the caller's.</summary>
        private static IResult Delete(HttpContext ctx, ServerState state)
        {
            string id = ctx.Request.Query["subscriptionID"];
            var owner = Owner(ctx);
            var store = Store(state);
            if (id != null)
            {
                if (!store.TryGetValue(id, out var sub) || sub.Owner != owner)
                {
                    return Reply.Error(StatusCodes.Status404NotFound, $"Subscription not found: {id}");
                }
                store.TryRemove(id, out _);
                return Results.NoContent();
            }
            foreach (var sub in store.Values.Where(s => s.Owner == owner))
            {
                store.TryRemove(sub.Id, out _);
            }
            return Results.NoContent();
        }

        /// <summary>
        /// A filter node is {"operator": "and"|"or"|"not", "operands": [...]} or {"type": ..., "value":
        /// "query"} where the query follows the headline search (News.Matches); no filter matches all.
        /// Null when the filter is not of that shape.
        /// </summary>
        private static bool? Matches(JObject story, JToken filter)
        {
            if (filter == null || filter.Type == JTokenType.Null)
            {
                return true;
            }
            if (filter["value"] is JValue value && value.Type == JTokenType.String)
            {
                return News.Matches(story, (string)value);
            }
            if (!(filter["operands"] is JArray operands) || operands.Count == 0)
            {
                return null;
            }
            var results = operands.Select(o => Matches(story, o)).ToList();
            if (results.Contains(null))
            {
                return null;
            }
            switch ((string)filter["operator"])
            {
                case "and": return results.All(r => r == true);
                case "or": return results.Any(r => r == true);
                case "not": return results.Count == 1 ? !results[0] : null;
                default: return null;
            }
        }

        /// <summary>A headline alert (payload version 2.0) for one story.</summary>
        private static JObject Message(ServerState state, Subscription sub, JObject story, int seq)
        {
            var sourceName = (string)News.File(state)["sources"]?[(string)story["source"]] ?? (string)story["source"];
            var source = new JObject { ["_qcode"] = story["source"], ["_role"] = "sRole:source", ["name"] = new JArray(new JObject { ["$"] = sourceName }) };
            return new JObject
            {
                ["subscriptionID"] = sub.Id,
                ["sourceSeqNo"] = seq,
                ["sourceTimestamp"] = story["versionCreated"],
                ["payloadVersion"] = "2.0",
                ["payload"] = new JObject
                {
                    ["newsItem"] = new JObject
                    {
                        ["_guid"] = story["id"],
                        ["itemMeta"] = new JObject
                        {
                            ["pubStatus"] = new JObject { ["_qcode"] = "stat:usable" },
                            ["title"] = new JArray(new JObject { ["$"] = story["title"] }),
                            ["firstCreated"] = new JObject { ["$"] = story["firstCreated"] },
                            ["versionCreated"] = new JObject { ["$"] = story["versionCreated"] }
                        },
                        ["contentMeta"] = new JObject
                        {
                            ["headline"] = new JArray(new JObject { ["$"] = story["title"] }),
                            ["creator"] = new JArray(source),
                            ["infoSource"] = new JArray(source.DeepClone()),
                            ["language"] = new JArray(new JObject { ["_tag"] = story["language"] }),
                            ["subject"] = new JArray((story["subjects"] as JArray ?? new JArray()).Select(s => new JObject { ["_qcode"] = s })),
                            ["urgency"] = new JObject { ["$"] = story["urgency"] }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// base64(aad | ciphertext | tag): a 16-byte AAD whose first 4 bytes carry the sequence number
        /// and whose bytes 4..15 are the GCM nonce, then the ciphertext and the 16-byte tag.
        /// </summary>
        private static string Encrypt(byte[] key, int seq, string text)
        {
            var plain = Encoding.UTF8.GetBytes(text);
            var aad = new byte[16];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(aad, seq);
            RandomNumberGenerator.Fill(aad.AsSpan(4));
            var output = new byte[aad.Length + plain.Length + 16];
            aad.CopyTo(output, 0);
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(aad.AsSpan(4, 12), plain, output.AsSpan(16, plain.Length), output.AsSpan(16 + plain.Length), aad);
            return Convert.ToBase64String(output);
        }
    }
}
