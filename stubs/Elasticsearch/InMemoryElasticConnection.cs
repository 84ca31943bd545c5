// Stand-in for an Elasticsearch server (none runs here): a NEST connection that keeps the indices in memory
// and answers bulk (index, update, delete) and search requests by evaluating the query JSON that NEST sends
// (bool, term, terms, match, multi_match, range, nested, from/size, sort; a ".keyword" suffix means the exact value).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Elasticsearch.Net;

namespace GALREVAN.Framework.ElasticSearch
{
    public class InMemoryElasticConnection : InMemoryConnection
    {
        private readonly Dictionary<string, Dictionary<string, JsonObject>> _indices = new();

        public override TResponse Request<TResponse>(RequestData requestData)
        {
            JsonNode response;
            lock (_indices)
            {
                response = Handle(requestData);
            }
            // Every reply here has HTTP status 200. A real Elasticsearch server answers failed or
            // unknown requests with error statuses.
            return ReturnConnectionStatus<TResponse>(requestData, Encoding.UTF8.GetBytes(response.ToJsonString()), 200);
        }

        public override Task<TResponse> RequestAsync<TResponse>(RequestData requestData, CancellationToken cancellationToken)
        {
            return Task.FromResult(Request<TResponse>(requestData));
        }

        private JsonNode Handle(RequestData request)
        {
            var path = request.Uri.AbsolutePath.Trim('/').Split('/');
            string body = null;
            if (request.PostData != null)
            {
                using var stream = new MemoryStream();
                request.PostData.Write(stream, request.ConnectionSettings);
                body = Encoding.UTF8.GetString(stream.ToArray());
            }

            if (path[^1] == "_bulk")
            {
                return Bulk(path.Length > 1 ? path[0] : null, (body ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            }
            if (path[^1] == "_search")
            {
                return Search(Index(path[0]), JsonNode.Parse(body ?? "{}"));
            }
            // Any request other than _bulk or _search, such as index creation, mappings or
            // delete-index, changes nothing here and only gets the root version info back. A
            // server would carry out the request.
            return new JsonObject { ["version"] = new JsonObject { ["number"] = "7.17.5" } };
        }

        private Dictionary<string, JsonObject> Index(string name)
        {
            if (!_indices.TryGetValue(name, out var documents))
            {
                _indices[name] = documents = new Dictionary<string, JsonObject>();
            }
            return documents;
        }

        private string Write(string index, string id, string action, JsonNode source)
        {
            var documents = Index(index);
            if (action != "update")
            {
                documents[id] = source.AsObject();
                // Both index and create overwrite an existing id and report "created".
                // Elasticsearch reports "updated" on overwrite and fails a create for an existing
                // id.
                return "created";
            }
            if (!documents.TryGetValue(id, out var document))
            {
                return "not_found";
            }
            foreach (var (name, value) in source["doc"].AsObject())
            {
                document[name] = value?.DeepClone();
            }
            return "updated";
        }

        private JsonNode Bulk(string defaultIndex, string[] lines)
        {
            var items = new JsonArray();
            for (var i = 0; i < lines.Length; i++)
            {
                var (action, meta) = JsonNode.Parse(lines[i]).AsObject().First();
                var index = meta["_index"]?.ToString() ?? defaultIndex;
                var id = meta["_id"].ToString();
                var result = action == "delete"
                    ? Index(index).Remove(id) ? "deleted" : "not_found"
                    : Write(index, id, action, JsonNode.Parse(lines[++i]));
                items.Add(new JsonObject
                {
                    [action] = new JsonObject
                    {
                        ["_index"] = index, ["_type"] = "_doc", ["_id"] = id, ["result"] = result, ["status"] = result == "not_found" ? 404 : 200
                    }
                });
            }
            // "errors" is always false here, even when an update hit a missing document.
            // Elasticsearch marks such a failed item and sets errors to true.
            return new JsonObject { ["took"] = 0, ["errors"] = false, ["items"] = items };
        }

        private static JsonNode Search(Dictionary<string, JsonObject> documents, JsonNode request)
        {
            var found = documents.Where(x => Matches(x.Value, request["query"]));
            IOrderedEnumerable<KeyValuePair<string, JsonObject>> sorted = null;
            foreach (var sort in (request["sort"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var (field, spec) = sort.First();
                var descending = (spec is JsonObject o ? o["order"] : spec)?.ToString() == "desc";
                var comparer = Comparer<JsonNode>.Create((a, b) => (descending ? -1 : 1) * Compare(a, b));
                Func<KeyValuePair<string, JsonObject>, JsonNode> key = x => Values(x.Value, field).FirstOrDefault();
                sorted = sorted == null ? found.OrderBy(key, comparer) : sorted.ThenBy(key, comparer);
            }
            var all = (sorted ?? found).ToList();
            var from = request["from"]?.GetValue<int>() ?? 0;
            var size = request["size"]?.GetValue<int>() ?? 10;
            var hits = new JsonArray(all.Skip(from).Take(size).Select(x => (JsonNode)new JsonObject
            {
                // Every hit gets the fixed index name "index" and a score of 1.0. Without a sort,
                // hits come in stored order rather than by relevance as in Elasticsearch.
                ["_index"] = "index", ["_type"] = "_doc", ["_id"] = x.Key, ["_score"] = 1.0, ["_source"] = x.Value.DeepClone()
            }).ToArray());
            return new JsonObject
            {
                ["took"] = 0,
                ["timed_out"] = false,
                ["hits"] = new JsonObject
                {
                    ["total"] = new JsonObject { ["value"] = all.Count, ["relation"] = "eq" }, ["hits"] = hits
                }
            };
        }

        private static bool Matches(JsonObject document, JsonNode query)
        {
            if (query is not JsonObject clause || clause.Count == 0)
            {
                return true;
            }
            var (kind, body) = clause.First();
            var (field, spec) = body.AsObject().FirstOrDefault(x => !x.Key.StartsWith('_') && x.Key != "boost");
            switch (kind)
            {
                case "bool":
                    var must = Clauses(body["must"]).Concat(Clauses(body["filter"])).ToList();
                    var should = Clauses(body["should"]).ToList();
                    // Only an integer is accepted here. A percentage such as "50%", which
                    // Elasticsearch allows, throws a FormatException.
                    var minimum = body["minimum_should_match"] is JsonNode m
                        ? int.Parse(m.ToString(), CultureInfo.InvariantCulture)
                        : should.Count > 0 && must.Count == 0 ? 1 : 0;
                    return must.All(x => Matches(document, x))
                           && !Clauses(body["must_not"]).Any(x => Matches(document, x))
                           && should.Count(x => Matches(document, x)) >= minimum;
                case "term":
                    var value = spec is JsonObject term ? term["value"] : spec;
                    return Values(document, field).Any(x => Text(x) == Text(value));
                case "terms":
                    return Values(document, field).Any(x => spec.AsArray().Any(t => Text(x) == Text(t)));
                case "match":
                    return MatchesText(Values(document, field), spec is JsonObject match ? match["query"] : spec);
                case "multi_match":
                    return body["fields"].AsArray().Any(f => MatchesText(Values(document, f.ToString()), body["query"]));
                case "range":
                    return Values(document, field).Any(x => spec.AsObject().All(bound => bound.Key switch
                    {
                        "gte" => Compare(x, bound.Value) >= 0,
                        "gt" => Compare(x, bound.Value) > 0,
                        "lte" => Compare(x, bound.Value) <= 0,
                        "lt" => Compare(x, bound.Value) < 0,
                        _ => true
                    }));
                case "nested":
                    // The nested path is ignored, and arrays are flattened when values are read.
                    // Conditions can therefore match across different nested objects, whereas
                    // Elasticsearch requires them to match within one.
                    return Matches(document, body["query"]);
                default:
                    throw new NotSupportedException($"The query '{kind}' is not supported.");
            }
        }

        private static IEnumerable<JsonNode> Clauses(JsonNode node)
        {
            return node is JsonArray array ? array : node == null ? Enumerable.Empty<JsonNode>() : new[] { node };
        }

        private static IEnumerable<JsonNode> Flatten(JsonNode node)
        {
            return node is JsonArray array ? array.SelectMany(Flatten) : new[] { node };
        }

        private static IEnumerable<JsonNode> Values(JsonNode document, string field)
        {
            IEnumerable<JsonNode> current = new[] { document };
            foreach (var name in (field.EndsWith(".keyword") ? field[..^8] : field).Split('.'))
            {
                current = current.SelectMany(Flatten).OfType<JsonObject>().Select(x => x[name]).Where(x => x != null);
            }
            return current.SelectMany(Flatten).Where(x => x != null);
        }

        private static string Text(JsonNode node)
        {
            return node is JsonValue value && value.TryGetValue(out string text) ? text : node?.ToJsonString();
        }

        private static string[] Tokens(string text)
        {
            return Regex.Split(text.ToLowerInvariant(), @"\W+").Where(x => x.Length > 0).ToArray();
        }

        private static bool MatchesText(IEnumerable<JsonNode> values, JsonNode query)
        {
            var words = Tokens(Text(query));
            return values.Any(x => Tokens(Text(x)).Intersect(words).Any());
        }

        private static int Compare(JsonNode a, JsonNode b)
        {
            if (a == null || b == null)
            {
                return a == null ? b == null ? 0 : 1 : -1;
            }
            if (a is JsonValue x && x.TryGetValue(out double da) && b is JsonValue y && y.TryGetValue(out double db))
            {
                return da.CompareTo(db);
            }
            var sa = Text(a);
            // Date math after "||" in a bound is dropped, not applied as in Elasticsearch. String
            // comparison below also ignores case, unlike keyword sorting by bytes.
            var sb = Text(b).Split("||")[0];
            const DateTimeStyles styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            if (DateTime.TryParse(sa, CultureInfo.InvariantCulture, styles, out var ta)
                && DateTime.TryParse(sb, CultureInfo.InvariantCulture, styles, out var tb))
            {
                return ta.CompareTo(tb);
            }
            return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
        }
    }
}
