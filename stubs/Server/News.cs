// Stand-in for the data platform's news service (/data/news/v1): headline search with query,
// sort, limit and "meta.next" cursors; stories; images (PNG bytes or JSON); online reports and
// their stories; top-news headlines. Answers are computed from data/news.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class News
    {
        public const string Url = "/data/news/v1";

        public static void Map(IEndpointRouteBuilder app)
        {
            var news = app.MapGroup(Url).RequireBearer();
            news.MapGet("/headlines", (HttpContext ctx, ServerState state) => Headlines(ctx, state));
            news.MapGet("/stories/{id}", (string id, ServerState state) => Story(state, id));
            news.MapGet("/images/{id}", (HttpContext ctx, string id, ServerState state) => Image(ctx, state, id));
            news.MapGet("/online-reports", (ServerState state) => OnlineReportsListing(state));
            news.MapGet("/online-reports/{id}", (HttpContext ctx, string id, ServerState state) => OnlineReport(ctx, state, id));
            news.MapGet("/top-news", (ServerState state) => TopNews(state, null));
            news.MapGet("/top-news/{id}", (string id, ServerState state) => TopNews(state, id));
            OmmWebSocket.Domains[NewsMrnDomain.Domain] = NewsMrnDomain.RequestAsync;
        }

        public static JObject File(ServerState state) => state.Data("news.json") as JObject ?? new JObject();

        public static IEnumerable<JObject> Stories(ServerState state) => (File(state)["stories"] as JArray ?? new JArray()).OfType<JObject>();

        private static JObject FindStory(ServerState state, string id) => Stories(state).FirstOrDefault(s => (string)s["id"] == id);

        /// <summary>
        /// A first page takes query, sort ("newToOld", the default, or "oldToNew") and limit (the
        /// page size, capped at headlines.max-page-size, kept small so the small file spans several
        /// pages); a later page takes only the cursor, which carries those three and the offset.
        /// </summary>
        private static IResult Headlines(HttpContext ctx, ServerState state)
        {
            var settings = File(state)["headlines"] as JObject ?? new JObject();
            int maxPage = (int?)settings["max-page-size"] ?? 100;
            string query, sort;
            int limit, offset;

            string cursor = ctx.Request.Query["cursor"];
            if (cursor != null)
            {
                try
                {
                    var position = JObject.Parse(Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(cursor)));
                    query = (string)position["query"];
                    sort = (string)position["sort"];
                    limit = (int)position["limit"];
                    offset = (int)position["offset"];
                }
                catch (Exception ex) when (ex is FormatException || ex is JsonReaderException || ex is ArgumentException || ex is InvalidCastException)
                {
                    return Reply.Error(StatusCodes.Status400BadRequest, "Invalid cursor");
                }
            }
            else
            {
                query = ctx.Request.Query["query"];
                sort = ctx.Request.Query["sort"];
                string limitText = ctx.Request.Query["limit"];
                limit = (int?)settings["default-limit"] ?? 10;
                if (limitText != null && (!int.TryParse(limitText, out limit) || limit < 1))
                {
                    return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid limit: {limitText}");
                }
                offset = 0;
            }

            sort ??= "newToOld";
            if (sort != "newToOld" && sort != "oldToNew")
            {
                return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid sort: {sort}");
            }

            var matches = Stories(state).Where(s => Matches(s, query));
            matches = sort == "newToOld"
                ? matches.OrderByDescending(s => (string)s["versionCreated"], StringComparer.Ordinal)
                : matches.OrderBy(s => (string)s["versionCreated"], StringComparer.Ordinal);
            var all = matches.ToList();

            int pageSize = Math.Min(limit, maxPage);
            var page = all.Skip(offset).Take(pageSize).ToList();
            var meta = new JObject { ["count"] = page.Count, ["pageLimit"] = pageSize };
            if (offset + page.Count < all.Count)
            {
                var next = new JObject { ["query"] = query, ["sort"] = sort, ["limit"] = limit, ["offset"] = offset + page.Count };
                meta["next"] = System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(next.ToString(Formatting.None)));
            }

            var data = new JArray(page.Select(s => new JObject { ["storyId"] = s["id"], ["newsItem"] = HeadlineItem(state, s) }));
            return Reply.Json(new JObject { ["data"] = data, ["meta"] = meta });
        }

        /// <summary>
        /// Space-separated terms, all of which must hold ("AND" is skipped): "L:xx" is a language,
        /// any other term with a colon a subject code (e.g. "R:IBM.N"), and a plain word a word of
        /// the title. Matching ignores case.
        /// </summary>
        public static bool Matches(JObject story, string query)
        {
            var terms = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(t => !t.Equals("AND", StringComparison.Ordinal));
            var subjects = (story["subjects"] as JArray ?? new JArray()).Select(x => (string)x);
            var words = Words((string)story["title"]);
            foreach (var term in terms)
            {
                bool ok = term.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                    ? string.Equals(term.Substring(2), (string)story["language"], StringComparison.OrdinalIgnoreCase)
                    : term.Contains(':')
                        ? subjects.Contains(term, StringComparer.OrdinalIgnoreCase)
                        : words.Contains(term, StringComparer.OrdinalIgnoreCase);
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        public static IEnumerable<string> Words(string text) => Regex.Matches(text ?? "", @"[\w.=$-]+").Select(m => m.Value.TrimEnd('.'));

        private static IResult Story(ServerState state, string id)
        {
            var story = FindStory(state, id);
            if (story == null)
            {
                return Reply.Error(StatusCodes.Status404NotFound, $"Story not found: {id}");
            }
            var item = HeadlineItem(state, story);
            ((JObject)item["contentMeta"])["headline"] = new JArray(new JObject { ["$"] = story["title"] });
            item["contentSet"] = new JObject
            {
                ["inlineData"] = new JArray(new JObject { ["_contenttype"] = "text/plain", ["$"] = story["body"] }),
                ["inlineXML"] = new JArray(new JObject { ["_contenttype"] = "application/xhtml+xml", ["$"] = Html(story) })
            };
            return Reply.Json(new JObject { ["newsItem"] = item });
        }

        /// <summary>
        /// An image named in news.json "images": PNG bytes when the Accept header asks for an image,
        /// otherwise JSON with the bytes in base64 under newsItem.OtherContent.
        /// </summary>
        private static IResult Image(HttpContext ctx, ServerState state, string id)
        {
            var fileName = (string)File(state)["images"]?[id];
            if (fileName == null)
            {
                return Reply.Error(StatusCodes.Status404NotFound, $"Image not found: {id}");
            }
            var bytes = System.IO.File.ReadAllBytes(Path.Combine(state.DataDir, fileName));
            string accept = ctx.Request.Headers.Accept;
            if (accept != null && accept.Contains("image/", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Bytes(bytes, "image/png");
            }
            var content = new JObject { ["_contenttype"] = "image/png", ["_"] = Convert.ToBase64String(bytes) };
            string rendition = ctx.Request.Query["rendition"];
            if (rendition != null)
            {
                content["_rendition"] = rendition;
            }
            return Reply.Json(new JObject { ["newsItem"] = new JObject { ["_guid"] = id, ["OtherContent"] = new JArray(content) } });
        }

        private static IEnumerable<JObject> Reports(ServerState state) =>
            (File(state)["online-reports"] as JArray ?? new JArray()).OfType<JObject>();

        private static IResult OnlineReportsListing(ServerState state)
        {
            var data = new JArray(Reports(state).Select(group => new JObject
            {
                ["name"] = group["name"],
                ["reports"] = new JArray((group["reports"] as JArray ?? new JArray()).Select(r => new JObject
                {
                    ["reportId"] = r["reportId"],
                    ["title"] = r["title"],
                    ["storyCount"] = (r["stories"] as JArray)?.Count ?? 0
                }))
            }));
            return Reply.Json(new JObject { ["data"] = data });
        }

        /// <summary>
        /// The report's stories, each with its first paragraph, or with the whole story as XHTML
        /// when fullContent=true.
        /// </summary>
        private static IResult OnlineReport(HttpContext ctx, ServerState state, string id)
        {
            var report = Reports(state).SelectMany(g => (g["reports"] as JArray ?? new JArray()).OfType<JObject>())
                .FirstOrDefault(r => (string)r["reportId"] == id);
            if (report == null)
            {
                return Reply.Error(StatusCodes.Status404NotFound, $"Online report not found: {id}");
            }
            bool fullContent = string.Equals(ctx.Request.Query["fullContent"], "true", StringComparison.OrdinalIgnoreCase);
            var data = new JArray();
            foreach (var story in (report["stories"] as JArray ?? new JArray()).Select(x => FindStory(state, (string)x)).Where(s => s != null))
            {
                var sourceName = SourceName(state, story);
                var item = new JObject
                {
                    ["itemMeta"] = new JObject
                    {
                        ["provider"] = new JObject { ["_literal"] = sourceName },
                        ["firstCreated"] = new JObject { ["$"] = story["firstCreated"] },
                        ["versionCreated"] = new JObject { ["$"] = story["versionCreated"] }
                    },
                    ["contentMeta"] = new JObject
                    {
                        ["headline"] = new JArray(new JObject { ["$"] = story["title"] }),
                        ["infoSource"] = new JArray(new JObject { ["_role"] = "sRole:source", ["_literal"] = sourceName }),
                        ["language"] = new JArray(new JObject { ["_tag"] = story["language"] }),
                        ["subject"] = Subjects(story),
                        ["urgency"] = new JObject { ["$"] = story["urgency"] }
                    }
                };
                if (fullContent)
                {
                    item["contentSet"] = new JObject { ["inlineXML"] = new JArray(new JObject { ["_contenttype"] = "application/xhtml+xml", ["$"] = Html(story) }) };
                }
                else
                {
                    item["firstParagraph"] = FirstParagraph(story);
                }
                data.Add(new JObject { ["storyId"] = story["id"], ["newsItem"] = item });
            }
            return Reply.Json(new JObject { ["data"] = data });
        }

        /// <summary>
        /// The headlines of one top-news page, or of every page (each story once) without an id;
        /// the snippet is the first paragraph cut to headlines.snippet-length characters.
        /// </summary>
        private static IResult TopNews(ServerState state, string id)
        {
            var pages = (File(state)["top-news"] as JArray ?? new JArray()).OfType<JObject>().Where(p => id == null || (string)p["id"] == id).ToList();
            if (pages.Count == 0)
            {
                return Reply.Error(StatusCodes.Status404NotFound, $"Top news not found: {id}");
            }
            int snippetLength = (int?)File(state)["headlines"]?["snippet-length"] ?? 80;
            var data = new JArray();
            foreach (var story in pages.SelectMany(p => (p["stories"] as JArray ?? new JArray()).Select(x => (string)x)).Distinct().Select(s => FindStory(state, s)).Where(s => s != null))
            {
                var paragraph = FirstParagraph(story);
                var node = new JObject
                {
                    ["text"] = story["title"],
                    ["snippet"] = paragraph.Length > snippetLength ? paragraph.Substring(0, snippetLength) : paragraph,
                    ["storyId"] = story["id"],
                    ["versionCreated"] = story["versionCreated"]
                };
                if (story["imageId"] != null)
                {
                    node["image"] = new JObject { ["id"] = story["imageId"] };
                }
                data.Add(node);
            }
            return Reply.Json(new JObject { ["data"] = data });
        }

        private static JObject HeadlineItem(ServerState state, JObject story)
        {
            var source = new JObject { ["_qcode"] = story["source"], ["_role"] = "sRole:source", ["name"] = new JArray(new JObject { ["$"] = SourceName(state, story) }) };
            return new JObject
            {
                ["_conformance"] = "power",
                ["_guid"] = story["id"],
                ["itemMeta"] = new JObject
                {
                    ["title"] = new JArray(new JObject { ["$"] = story["title"] }),
                    ["firstCreated"] = new JObject { ["$"] = story["firstCreated"] },
                    ["versionCreated"] = new JObject { ["$"] = story["versionCreated"] }
                },
                ["contentMeta"] = new JObject
                {
                    ["creator"] = new JArray(source),
                    ["infoSource"] = new JArray(source.DeepClone()),
                    ["language"] = new JArray(new JObject { ["_tag"] = story["language"] }),
                    ["subject"] = Subjects(story),
                    ["urgency"] = new JObject { ["$"] = story["urgency"] }
                }
            };
        }

        private static JArray Subjects(JObject story) =>
            new JArray((story["subjects"] as JArray ?? new JArray()).Select(s => new JObject { ["_qcode"] = s }));

        private static string SourceName(ServerState state, JObject story) => (string)File(state)["sources"]?[(string)story["source"]] ?? (string)story["source"];

        private static string[] Paragraphs(JObject story) => ((string)story["body"] ?? "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries);

        private static string FirstParagraph(JObject story) => Paragraphs(story).FirstOrDefault() ?? "";

        private static string Html(JObject story) =>
            "<div class=\"storyContent\">" + string.Concat(Paragraphs(story).Select(p => "<p>" + WebUtility.HtmlEncode(p) + "</p>")) + "</div>";
    }
}
