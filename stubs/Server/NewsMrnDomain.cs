// Stand-in for the data platform's machine-readable news on the OMM stream (Domain
// NewsTextAnalytics): item MRN_STORY (stories) and items MRN_NA_* (news analytics, e.g. MRN_NA_ENT0,
// MRN_NA_DOC). After the Refresh, each story of data/news.json goes out as gzipped JSON, base64 in
// FRAGMENT, cut into mrn.fragment-size byte fragments (FRAG_NUM from 1, TOT_SIZE on the first) sent
// as Updates, the fragments of all messages taking turns.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class NewsMrnDomain
    {
        public const string Domain = "NewsTextAnalytics";

        public static async Task RequestAsync(OmmSession session, OmmRequest req)
        {
            string mrnType = req.Name == "MRN_STORY" ? "STORY" : req.Name?.StartsWith("MRN_NA_", StringComparison.Ordinal) == true ? "NA" : null;
            if (mrnType == null)
            {
                await session.SendAsync(OmmWebSocket.ClosedStatus(req, "NotFound", MarketPriceDomain.NotFoundText)).ConfigureAwait(false);
                return;
            }

            var file = News.File(session.State);
            var settings = file["mrn"] as JObject ?? new JObject();
            await session.SendAsync(new JObject
            {
                ["ID"] = req.Id,
                ["Type"] = "Refresh",
                ["Domain"] = Domain,
                ["Key"] = OmmWebSocket.Key(req),
                ["State"] = new JObject { ["Stream"] = req.Streaming ? "Open" : "NonStreaming", ["Data"] = "Ok", ["Text"] = "All is well" },
                ["Complete"] = true,
                ["Solicited"] = true,
                ["Fields"] = new JObject { ["MRN_TYPE"] = mrnType, ["MRN_V_MAJ"] = "2", ["MRN_V_MIN"] = "10" }
            }).ConfigureAwait(false);
            if (!req.Streaming)
            {
                return;
            }
            session.Open(new OmmStream { Id = req.Id, Request = req });

            int fragmentSize = (int?)settings["fragment-size"] ?? 4096;
            var source = (string)settings["source"] ?? "HDC_PRD_A";
            // Every story of news.json is queued at once, oldest versionCreated first, and each
            // goes out only once; after the last fragment the stream stays open but sends nothing
            // more, whereas the live stream keeps delivering stories as they are published.
            var messages = News.Stories(session.State)
                .OrderBy(s => (string)s["versionCreated"], StringComparer.Ordinal)
                .Select(s => (Guid: Guid(s, req.Name), Fragments: Fragments(Gzip(mrnType == "STORY" ? Story(s) : Analytics(file, s)), fragmentSize)))
                .ToList();
            int interval = (int?)settings["update-interval-ms"] ?? 100;

            _ = Task.Run(async () =>
            {
                for (int n = 0; n < messages.Select(m => m.Fragments.Count).DefaultIfEmpty(0).Max(); n++)
                {
                    foreach (var (guid, fragments) in messages.Where(m => n < m.Fragments.Count))
                    {
                        await Task.Delay(interval).ConfigureAwait(false);
                        if (!session.IsOpen(req.Id))
                        {
                            return;
                        }
                        var fields = new JObject
                        {
                            ["FRAG_NUM"] = n + 1,
                            ["GUID"] = guid,
                            ["MRN_SRC"] = source,
                            ["MRN_TYPE"] = mrnType,
                            ["MRN_V_MAJ"] = "2",
                            ["MRN_V_MIN"] = "10",
                            ["FRAGMENT"] = Convert.ToBase64String(fragments[n])
                        };
                        if (n == 0)
                        {
                            fields["TOT_SIZE"] = fragments.Sum(f => f.Length);
                        }
                        await session.SendAsync(new JObject
                        {
                            ["ID"] = req.Id,
                            ["Type"] = "Update",
                            ["Domain"] = Domain,
                            ["UpdateType"] = "Unspecified",
                            ["DoNotConflate"] = true,
                            ["Key"] = OmmWebSocket.Key(req),
                            ["Fields"] = fields
                        }).ConfigureAwait(false);
                    }
                }
            });
        }

        /// <summary>"nSOL0001_STORY" for the story urn:newsml:...:nSOL0001:1 on MRN_STORY.</summary>
        private static string Guid(JObject story, string item) => ((string)story["id"]).Split(':').Reverse().Skip(1).First() + "_" + item.Substring(item.LastIndexOf('_') + 1);

        private static JObject Story(JObject s) => new JObject
        {
            ["id"] = s["id"],
            ["headline"] = s["title"],
            ["body"] = s["body"],
            ["mimeType"] = "text/plain",
            ["provider"] = s["source"],
            ["language"] = s["language"],
            ["subjects"] = s["subjects"],
            ["urgency"] = s["urgency"],
            ["messageType"] = s["messageType"],
            ["firstCreated"] = s["firstCreated"],
            ["versionCreated"] = s["versionCreated"]
        };

        /// <summary>
        /// One score per instrument subject named in news.json "assets". Relevance: the asset's
        /// name count in title and body over the highest such count of the story (0 when none).
        /// Sentiment, for the story as a whole, with p and n the counts of the listed positive and
        /// negative words: positive (p+1)/(p+n+3), negative (n+1)/(p+n+3), neutral 1/(p+n+3).
        /// </summary>
        private static JObject Analytics(JObject file, JObject s)
        {
            // Relevance and sentiment here are counted from the word lists and asset names in
            // news.json rather than produced by the live service's own text analytics, so only the
            // layout of the scores follows the real messages.
            var text = (string)s["title"] + " " + (string)s["body"];
            var words = News.Words(text).Select(w => w.ToLowerInvariant()).ToList();
            int Count(string list) => words.Count(w => (file["sentiment-words"]?[list] as JArray ?? new JArray()).Any(x => (string)x == w));
            int p = Count("positive"), n = Count("negative");
            double total = p + n + 3;

            var assets = (s["subjects"] as JArray ?? new JArray()).Select(x => (string)x)
                .Where(x => x.StartsWith("R:", StringComparison.Ordinal) && file["assets"]?[x.Substring(2)] != null)
                .Select(x => (Ric: x.Substring(2), Asset: (JObject)file["assets"][x.Substring(2)]))
                .Select(a => (a.Ric, a.Asset, Mentions: Regex.Matches(text, Regex.Escape((string)a.Asset["name"]), RegexOptions.IgnoreCase).Count))
                .ToList();
            int most = assets.Select(a => a.Mentions).DefaultIfEmpty(0).Max();

            var scores = new JArray(assets.Select(a => new JObject
            {
                ["assetClass"] = a.Asset["class"],
                ["assetCodes"] = new JArray("R:" + a.Ric),
                ["assetName"] = a.Asset["name"],
                ["relevance"] = most == 0 ? 0.0 : Math.Round((double)a.Mentions / most, 4),
                ["sentimentNegative"] = Math.Round((n + 1) / total, 4),
                ["sentimentNeutral"] = Math.Round(1 / total, 4),
                ["sentimentPositive"] = Math.Round((p + 1) / total, 4)
            }));

            return new JObject
            {
                ["id"] = s["id"],
                ["messageType"] = s["messageType"],
                ["newsItem"] = new JObject
                {
                    ["headline"] = s["title"],
                    ["provider"] = s["source"],
                    ["language"] = s["language"],
                    ["subjects"] = s["subjects"],
                    ["metadata"] = new JObject { ["firstCreated"] = s["firstCreated"] },
                    ["sourceTimestamp"] = s["versionCreated"]
                },
                ["analytics"] = new JObject { ["analyticsScores"] = scores }
            };
        }

        private static byte[] Gzip(JObject json)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        private static List<byte[]> Fragments(byte[] data, int size)
        {
            var fragments = new List<byte[]>();
            for (int i = 0; i < data.Length; i += size)
            {
                fragments.Add(data.Skip(i).Take(size).ToArray());
            }
            return fragments;
        }
    }
}
