/*
 * Builds and sends one HTTP request through a data session. Fluent calls such as Url, Method,
 * QueryParameter and BodyParameter record into a Params object and return the same instance for
 * chaining. Every GetData/GetDataAsync overload funnels into GetDataInternalAsync, which checks
 * the session, maps the URL through it and waits for it to report ready. It then substitutes path
 * placeholders, appends value-path segments and query parameters, serializes the body as JSON and
 * calls the session's HttpRequestAsync. The optional callback sees the response, the recorded
 * parameters and the session before the response is returned.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ILogger = NLog.ILogger;

namespace MELTANO.Data.Delivery.Request
{
	internal class EndpointDefinition : IEndpointDefinition
	{
		/// <summary>
		/// Mutable request state whose collections are created once and filled in place; Header and
		/// Query keep several values per key.
		/// </summary>
		internal class Params : IEndpointDefinitionParams
		{
			public IDictionary<string, List<string>> Header { get; } = new Dictionary<string, List<string>>();

			public IDictionary<string, string> Path { get; } = new Dictionary<string, string>();

			public IList<string> ValuePath { get; } = new List<string>();

			public IDictionary<string, List<string>> Query { get; } = new Dictionary<string, List<string>>();

			public JObject Body { get; } = new JObject();

			public Uri Uri { get; set; }

			public string Url { get; set; }

			public EndpointRequest.Method Method { get; set; }

			public object Closure { get; set; }

			/// <summary>
			/// Builds a fresh JObject on each read, serializing the dictionaries and list to JSON
			/// strings and embedding Body as an object; ToString uses it for logging.
			/// </summary>
			public JObject Parameters => new JObject
			{
				["Header"] = JsonConvert.SerializeObject(Header),
				["Path"] = JsonConvert.SerializeObject(Path),
				["ValuePath"] = JsonConvert.SerializeObject(ValuePath),
				["Query"] = JsonConvert.SerializeObject(Query),
				["Body"] = Body
			};

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();

				sb.AppendLine("{");
				// Uri is shown in preference to Url, the same precedence CreateUri uses.
				if (Uri != null)
				{
					sb.AppendLine($"\tUri: {Uri}");
				}
				else
				{
					sb.AppendLine($"\tUrl: {Url}");
				}
				sb.AppendLine($"\tMethod: {Method}");
				sb.AppendLine($"\tClosure: {Closure}");
				sb.AppendLine($"\tParameters: {Parameters}");
				sb.AppendLine("}");

				return sb.ToString();
			}
		}

		/// <summary>
		/// Set only by the session/api constructor and passed to MapEndpoint with the URL.
		/// </summary>
		private readonly string _dataPath;

		private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

		private Params RequestParams { get; set; } = new Params();

		/// <summary>
		/// Captured once per instance, so a later change to the trace level does not affect this
		/// definition.
		/// </summary>
		private readonly bool _enableTrace = logger.IsTraceEnabled;

		public EndpointDefinition(string url)
		{
			RequestParams.Url = url;
		}

		public EndpointDefinition(Uri uri)
		{
			RequestParams.Uri = uri;
		}

		public EndpointDefinition()
		{
		}

		internal EndpointDefinition(ISession session, string api, string endpoint)
		{
			// Resolved from the merged api configuration; this is null when the api or endpoint is
			// not configured.
			RequestParams.Url = session.ConfigDb.ApiUrl(api, endpoint);

			// get endpoint's data section path if it exists
			if (session.ConfigDb.ApiParam($"{api}.endpoint-data-path") is JValue dataPath)
			{
				_dataPath = dataPath.ToString();
			}
		}

		public IEndpointDefinitionParams Properties => RequestParams;

		public IEndpointDefinition Url(string url)
		{
			RequestParams.Url = url;
			return this;
		}

		public IEndpointDefinition Uri(Uri uri)
		{
			RequestParams.Uri = uri;
			return this;
		}

		public IEndpointDefinition Method(EndpointRequest.Method method)
		{
			RequestParams.Method = method;
			return this;
		}

		public IEndpointDefinition QueryParameter(string key, string value)
		{
			// Null or empty keys and values are ignored; repeated keys accumulate, so "a"=1 then
			// "a"=2 later renders as a=1%2C2.
			if (key?.Length > 0 && value?.Length > 0)
			{
				if (RequestParams.Query.ContainsKey(key))
				{
					RequestParams.Query[key].Add(value);
				}
				else
				{
					RequestParams.Query[key] = new List<string> { value };
				}
			}
			return this;
		}

		public IEndpointDefinition BodyParameter(string key, string value)
		{
			if (key?.Length > 0)
			{
				// A repeated key overwrites the previous body value.
				RequestParams.Body[key] = value;
			}
			return this;
		}

		public IEndpointDefinition BodyParameter(string key, int value)
		{
			if (key?.Length > 0)
			{
				RequestParams.Body[key] = value;
			}
			return this;
		}

		public IEndpointDefinition BodyParameter(string key, double value)
		{
			if (key?.Length > 0)
			{
				RequestParams.Body[key] = value;
			}
			return this;
		}

		public IEndpointDefinition BodyParameter(string key, bool value)
		{
			if (key?.Length > 0)
			{
				RequestParams.Body[key] = value;
			}
			return this;
		}

		public IEndpointDefinition HeaderParameter(string key, string value)
		{
			if (key?.Length > 0 && value?.Length > 0)
			{
				if (RequestParams.Header.ContainsKey(key))
				{
					RequestParams.Header[key].Add(value);
				}
				else
				{
					RequestParams.Header[key] = new List<string> { value };
				}
			}
			return this;
		}

		public IEndpointDefinition PathParameter(string key, string value)
		{
			if (key?.Length > 0 && value?.Length > 0)
			{
				// Each placeholder key holds one value; a repeated key overwrites it.
				RequestParams.Path[key] = value;
			}
			return this;
		}

		public IEndpointDefinition PathParameter(string value)
		{
			if (value?.Length > 0)
			{
				// Insertion order is kept; ApplyValuePathParameters joins these values with
				// commas.
				RequestParams.ValuePath.Add(value);
			}
			return this;
		}

		public IEndpointDefinition BodyParameters(JObject parameters, bool merge = false)
		{
			if (parameters != null)
			{
				// Without merge the body is replaced outright; with merge the new keys are merged
				// into the existing ones.
				if (!merge)
				{
					RequestParams.Body.RemoveAll();
				}
				RequestParams.Body.Merge(parameters);
			}
			return this;
		}

		public IEndpointDefinition Closure(object closure)
		{
			RequestParams.Closure = closure;
			return this;
		}

		public IEndpointResponse GetData(CancellationToken cancellationToken = default)
		{
			// Blocks on the async path with GetAwaiter().GetResult(), so exceptions surface
			// unwrapped rather than as AggregateException.
			return GetDataAsync(Core.Session.DefaultSession, null, cancellationToken).GetAwaiter().GetResult();
		}

		public IEndpointResponse GetData(ISession session, CancellationToken cancellationToken = default)
		{
			return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
		}

		public IEndpointResponse GetData(Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
		{
			return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
		}

		public IEndpointResponse GetData(ISession session, Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
		{
			return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
		}

		public Task<IEndpointResponse> GetDataAsync(CancellationToken cancellationToken = default)
		{
			return GetDataAsync(Core.Session.DefaultSession, null, cancellationToken);
		}

		public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
		{
			return GetDataAsync(session, null, cancellationToken);
		}

		public Task<IEndpointResponse> GetDataAsync(Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
		{
			return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken);
		}

		public Task<IEndpointResponse> GetDataAsync(ISession session, Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
		{
			// Checked outside the async method so a null session throws at call time instead of
			// inside the returned task.
			if (session == null)
			{
				throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
			}

			return GetDataInternalAsync(session, cb, cancellationToken);
		}

		public async Task<IEndpointResponse> GetDataInternalAsync(ISession session, Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
		{
			if (session.OpenState != Core.Session.State.Opened)
			{
				string msg = $"Failed to execute {nameof(GetDataAsync)} request.  The {nameof(session)} is not opened.  Current session state: {session.OpenState}";
				logger.Error(msg);
				throw new InvalidOperationException(msg);
			}

			if (!session.SupportsDataRequests)
			{
				string msg = "Failed to execute GetDataAsync request.  The session does not support data requests [" + RequestParams.Url + "]";
				logger.Error(msg);
				throw new NotSupportedException(msg);
			}

			// The as-cast relies on a session that reports data-request support also implementing
			// ISessionData.
			var dataSession = session as ISessionData;
			// The URL is mapped before waiting on the session, so a missing Uri/Url fails before
			// any wait.
			Uri uri = CreateUri(dataSession);

			// Task.Run unwraps the inner Task<string>, so result is the string the session passes
			// when ready; it becomes the error message if the session is no longer open.
			string result = await Task.Run(() =>
			{
				var tcs = new TaskCompletionSource<string>();
				dataSession.DataSessionReady((s) => tcs.TrySetResult(s));
				return tcs.Task;
			}).ConfigureAwait(false);

			// The state is checked again because the session may have changed while the code was
			// waiting for it.
			if (session.OpenState == Core.Session.State.Opened)
			{
				var method = DefineMethod();
				// Order matters: placeholders are replaced first, value-path segments are appended
				// to the path, and the query is added last so it stays after the path.
				var (content, endpointUri) = DefineParameters(uri);

				if (content == null)
				{
					if (logger.IsEnabled(LogLevel.Debug))
					{
						logger.Debug($"Preparing Endpoint {method} request {endpointUri}");
					}
				}
				else
				{
					if (logger.IsEnabled(LogLevel.Debug))
					{
						logger.Debug($"Preparing Endpoint {method} request {endpointUri} with Content:\n{RequestParams.Body}");
					}
				}

				IEndpointResponse response = await dataSession.HttpRequestAsync(endpointUri, method, content, RequestParams.Header, cancellationToken).ConfigureAwait(false);

				if (_enableTrace)
				{
					logger.Trace($"Endpoint response.\n{response}");
				}

				// The callback runs synchronously before the response is returned, and any
				// exception it throws propagates to the caller.
				cb?.Invoke(response, RequestParams, session);

				return response;
			}

			logger.Error("GetDataAsync failed for endpoint: " + RequestParams.Url + ". " + result);
			throw new InvalidOperationException(result);
		}

		private Uri CreateUri(ISessionData dataSession)
		{
			Uri uri;
			if (RequestParams.Uri != null)
			{
				// Uri takes precedence over Url when both are set.
				uri = dataSession.MapEndpoint(RequestParams.Uri, _dataPath);
			}
			else
			{
				uri = dataSession.MapEndpoint(RequestParams.Url, _dataPath);
			}

			if (uri == null)
			{
				throw new InvalidOperationException("EndpointDefinition.GetDataAsync missing required parameter: Uri/Url");
			}

			return uri;
		}

		private HttpMethod DefineMethod()
		{
			// Any Method value outside the four handled cases falls back to GET.
			HttpMethod httpMethod = HttpMethod.Get;

			switch (RequestParams.Method)
			{
				case EndpointRequest.Method.GET:
					httpMethod = HttpMethod.Get;
					break;
				case EndpointRequest.Method.POST:
					httpMethod = HttpMethod.Post;
					break;
				case EndpointRequest.Method.PUT:
					httpMethod = HttpMethod.Put;
					break;
				case EndpointRequest.Method.DELETE:
					httpMethod = HttpMethod.Delete;
					break;
			}

			return httpMethod;
		}

		private (HttpContent, Uri) DefineParameters(Uri uri)
		{
			var endpointUri = ApplyPathParameters(uri);
			endpointUri = ApplyValuePathParameters(endpointUri);
			endpointUri = ApplyQueryParameters(endpointUri);
			var content = ApplyBodyParameters();
			return (content, endpointUri);
		}

		private Uri ApplyPathParameters(Uri uri)
		{
			if (RequestParams.Path.Count > 0)
			{
				var str = uri.ToString();

				foreach (var nvp in RequestParams.Path)
				{
					// Both key and value are escaped, so "{id}" with value "a b" becomes "a%20b",
					// and placeholder text must match the escaped key.
					str = str.Replace("{" + System.Uri.EscapeDataString(nvp.Key) + "}", System.Uri.EscapeDataString(nvp.Value));
				}

				return new Uri(str);
			}

			return uri;
		}

		private Uri ApplyValuePathParameters(Uri uri)
		{
			if (RequestParams.ValuePath.Count > 0)
			{
				var str = uri.ToString();

				var separator = str.EndsWith("/") ? "" : "/";
				foreach (var value in RequestParams.ValuePath)
				{
					str += separator + System.Uri.EscapeDataString(value);
					separator = ",";
				}

				return new Uri(str);
			}

			return uri;
		}

		private Uri ApplyQueryParameters(Uri uri)
		{
			if (RequestParams.Query.Count > 0)
			{
				var builder = new UriBuilder(uri);
				// builder.Query keeps any existing query including its leading '?', which
				// ToQueryString strips before the value is assigned back.
				var query = new StringBuilder(builder.Query);

				foreach (var nvp in RequestParams.Query)
				{
					// '&' separates this key's group from anything already in the query.
					if (!string.IsNullOrEmpty(query.ToString()))
					{
						query.Append('&');
					}

					var q = new StringBuilder(string.Empty);
					foreach (var value in nvp.Value)
					{
						if (string.IsNullOrEmpty(q.ToString()))
						{
							q.Append(System.Uri.EscapeDataString(nvp.Key) + "=");
						}
						else
						{
							// Further values for the same key are joined with an escaped comma,
							// e.g. key "a" with "1" and "2" gives a=1%2C2.
							q.Append(System.Uri.EscapeDataString(","));
						}

						q.Append(System.Uri.EscapeDataString(value.ToString()));
					}
					query.Append(q);
				}

				builder.Query = query.ToQueryString();
				return builder.Uri;
			}

			return uri;
		}

		private HttpContent ApplyBodyParameters()
		{
			if (RequestParams.Body.Count > 0)
			{
				// A non-empty body is sent as UTF-8 JSON; an empty body yields null content.
				return new StringContent(RequestParams.Body.ToString(), Encoding.UTF8, "application/json");
			}
			return null;
		}
	}
}
