// Stand-in for the data platform's search service: POST /discovery/search/v1/ (views),
// /discovery/search/v1/explore (explore views) and /discovery/searchlight/v1/ (light views), all over
// the records of data/search.json. The body's View picks the records (a view is a filter in the
// file; views not listed there see all records), Query words must each start a word of a name or
// code property, Filter is the small language "Prop eq 'text'|number|true|false|null" joined by
// and/or with parentheses (anything else is a 400), OrderBy "Prop [asc|desc], ...", Skip then Top
// (default 10), Select picks and orders the hit properties (unknown ones give a warning), and
// Navigators "Prop[(buckets:n)], ..." count the matched records per value. Total counts all matches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class SearchEndpoint
    {
        public const int DefaultTop = 10;

        public static void Map(IEndpointRouteBuilder app)
        {
            foreach (var path in new[] { "/discovery/search/v1", "/discovery/search/v1/explore", "/discovery/searchlight/v1" })
            {
                app.MapPost(path, (HttpContext ctx, ServerState state) => SearchAsync(ctx, state)).RequireBearer();
            }
        }

        private static async Task<IResult> SearchAsync(HttpContext ctx, ServerState state)
        {
            if (!(await Reply.ReadJsonAsync(ctx.Request).ConfigureAwait(false) is JObject body))
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "The request body must be a JSON object");
            }
            var data = state.Data("search.json") as JObject ?? new JObject();
            var records = (data["records"] as JArray ?? new JArray()).OfType<JObject>();
            Func<JObject, bool> view, filter;
            try
            {
                view = Filter.Parse((string)data["views"]?[(string)body["View"] ?? ""]);
                filter = Filter.Parse((string)body["Filter"]);
            }
            catch (FormatException ex)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "Invalid Filter: " + ex.Message);
            }

            var words = Words((string)body["Query"]);
            var queryProps = (data["queryProperties"] as JArray ?? new JArray()).Select(x => (string)x).ToArray();
            var matched = records.Where(r => view(r) && filter(r)
                && words.All(w => queryProps.Any(p => Values(r[p]).Any(v => Words(v.ToString()).Any(x => x.StartsWith(w, StringComparison.Ordinal))))))
                .ToList();

            var orderBy = (string)body["OrderBy"];
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                IOrderedEnumerable<JObject> ordered = null;
                foreach (var part in orderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var m = Regex.Match(part, @"^(\w+)(?:\s+(asc|desc))?$", RegexOptions.IgnoreCase);
                    if (!m.Success)
                    {
                        return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid OrderBy: '{part}'");
                    }
                    var prop = m.Groups[1].Value;
                    bool desc = m.Groups[2].Value.Equals("desc", StringComparison.OrdinalIgnoreCase);
                    Func<JObject, JToken> keyOf = r => r[prop];
                    ordered = ordered == null
                        ? (desc ? matched.OrderByDescending(keyOf, Comparer) : matched.OrderBy(keyOf, Comparer))
                        : (desc ? ordered.ThenByDescending(keyOf, Comparer) : ordered.ThenBy(keyOf, Comparer));
                }
                matched = ordered?.ToList() ?? matched;
            }

            var select = ((string)body["Select"] ?? string.Join(",", (data["defaultSelect"] as JArray ?? new JArray()).Select(x => (string)x)))
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var warnings = new JArray(select.Where(p => !records.Any(r => r[p] != null)).Select(p => $"Select: unknown property '{p}' ignored"));

            var hits = new JArray(matched
                .Skip((int?)body["Skip"] ?? 0)
                .Take((int?)body["Top"] ?? DefaultTop)
                .Select(r => new JObject(select.Where(p => r[p] != null).Select(p => new JProperty(p, r[p])))));

            var navigators = new JObject();
            foreach (var nav in Regex.Matches((string)body["Navigators"] ?? "", @"(\w+)(?:\(buckets:(\d+)\))?").Cast<Match>())
            {
                var buckets = matched.SelectMany(r => Values(r[nav.Groups[1].Value]))
                    .GroupBy(v => v.ToString())
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .Take(nav.Groups[2].Success ? int.Parse(nav.Groups[2].Value) : int.MaxValue)
                    .Select(g => new JObject { ["Label"] = g.Key, ["Count"] = g.Count() });
                navigators[nav.Groups[1].Value] = new JObject { ["Buckets"] = new JArray(buckets) };
            }

            return Reply.Json(new JObject
            {
                ["Total"] = matched.Count,
                ["Hits"] = hits,
                ["Navigators"] = navigators,
                ["Warnings"] = warnings
            });
        }

        /// <summary>Lower-case words of a text (letters and digits).</summary>
        private static string[] Words(string text)
        {
            return Regex.Split((text ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();
        }

        /// <summary>A property's values: the elements of an array, else the value itself (none for null).</summary>
        private static IEnumerable<JToken> Values(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return Enumerable.Empty<JToken>();
            }
            return token is JArray array ? array : new[] { token };
        }

        /// <summary>Numbers by value, text ignoring case, missing values last.</summary>
        private static readonly IComparer<JToken> Comparer = Comparer<JToken>.Create((a, b) =>
        {
            bool na = a == null || a.Type == JTokenType.Null, nb = b == null || b.Type == JTokenType.Null;
            if (na || nb)
            {
                return na == nb ? 0 : na ? 1 : -1;
            }
            if ((a.Type == JTokenType.Integer || a.Type == JTokenType.Float) && (b.Type == JTokenType.Integer || b.Type == JTokenType.Float))
            {
                return ((decimal)a).CompareTo((decimal)b);
            }
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        });

        /// <summary>
        /// Recursive descent over: or := and ('or' and)*; and := term ('and' term)*;
        /// term := '(' or ')' | Prop 'eq' literal.
        /// </summary>
        private sealed class Filter
        {
            private static readonly Regex TokenRe = new Regex(@"\s*(?:(?<p>[()])|'(?<s>(?:[^']|'')*)'|(?<n>-?\d+(?:\.\d+)?)(?![\w.])|(?<w>[A-Za-z_][\w.]*)|(?<bad>\S))");
            private readonly List<(string Kind, string Text, int Pos)> _tokens = new List<(string, string, int)>();
            private int _i;

            private Filter(string text)
            {
                foreach (Match m in TokenRe.Matches(text))
                {
                    var kind = new[] { "p", "s", "n", "w", "bad" }.First(k => m.Groups[k].Success);
                    if (kind == "bad")
                    {
                        throw new FormatException($"unexpected character '{m.Groups[kind].Value}' at position {m.Groups[kind].Index}");
                    }
                    _tokens.Add((kind, m.Groups[kind].Value, m.Groups[kind].Index));
                }
            }

            public static Func<JObject, bool> Parse(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return _ => true;
                }
                var parser = new Filter(text);
                var result = parser.Or();
                if (parser._i < parser._tokens.Count)
                {
                    throw parser.Error("end of filter");
                }
                return result;
            }

            private bool IsWord(string word) => _i < _tokens.Count && _tokens[_i].Kind == "w" && _tokens[_i].Text.Equals(word, StringComparison.OrdinalIgnoreCase);

            private FormatException Error(string expected) => new FormatException(_i < _tokens.Count
                ? $"expected {expected} at position {_tokens[_i].Pos}, found '{_tokens[_i].Text}'"
                : $"expected {expected} at the end");

            private Func<JObject, bool> Or()
            {
                var left = And();
                while (IsWord("or"))
                {
                    _i++;
                    var l = left;
                    var r = And();
                    left = x => l(x) || r(x);
                }
                return left;
            }

            private Func<JObject, bool> And()
            {
                var left = Term();
                while (IsWord("and"))
                {
                    _i++;
                    var l = left;
                    var r = Term();
                    left = x => l(x) && r(x);
                }
                return left;
            }

            private Func<JObject, bool> Term()
            {
                if (_i < _tokens.Count && _tokens[_i].Text == "(")
                {
                    _i++;
                    var inner = Or();
                    if (!(_i < _tokens.Count && _tokens[_i].Text == ")"))
                    {
                        throw Error("')'");
                    }
                    _i++;
                    return inner;
                }
                if (!(_i < _tokens.Count && _tokens[_i].Kind == "w") || IsWord("and") || IsWord("or") || IsWord("eq"))
                {
                    throw Error("a property name");
                }
                var prop = _tokens[_i++].Text;
                // Only eq may follow a property name here, so a filter using any other comparison
                // operator, such as ne, gt, ge, lt or le, which the platform's search filter
                // language accepts, fails at this point with an "expected 'eq'" error.
                if (!IsWord("eq"))
                {
                    throw Error("'eq'");
                }
                _i++;
                var value = Literal();
                return r => value.Type == JTokenType.Null
                    ? !Values(r.SelectToken(prop)).Any()
                    : Values(r.SelectToken(prop)).Any(v => Comparer.Compare(v, value) == 0 && (v.Type == JTokenType.String) == (value.Type == JTokenType.String));
            }

            private JToken Literal()
            {
                if (_i >= _tokens.Count)
                {
                    throw Error("a value");
                }
                var (kind, text, _) = _tokens[_i];
                _i++;
                switch (kind)
                {
                    case "s":
                        return new JValue(text.Replace("''", "'"));
                    case "n":
                        return new JValue(decimal.Parse(text, CultureInfo.InvariantCulture));
                    case "w" when text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("false", StringComparison.OrdinalIgnoreCase):
                        return new JValue(bool.Parse(text));
                    case "w" when text.Equals("null", StringComparison.OrdinalIgnoreCase):
                        return JValue.CreateNull();
                }
                _i--;
                throw Error("a value");
            }
        }
    }
}
