/*
 * Builds a per-session view of the JSON configuration. The constructor deep-clones the shared
 * internal database and picks the session's default environment object. It merges any
 * caller-supplied named config into that object, then folds its "apis", "delivery" and "content"
 * sections back into the clone. ApiUrl, ApiParam, DeliveryParam and ContentParam read the merged
 * clone, while SessionUrl, SessionParam and BaseUrl read the session object. The typed overloads
 * fall back to the caller's default when a token is absent or fails to convert.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using ILogger = NLog.ILogger;

namespace MELTANO.Data.Core
{
	internal class ConfigDb : IConfigDb
	{
		private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

		private string _baseUrl = null;

		private const string Apis = "apis";
		private const string Delivery = "delivery";
		private const string Content = "content";
		private const string Endpoints = "endpoints";
		private const string Url = "url";

		private readonly JObject InternalConfig;

		public JObject SessionConfigDb { get; }

		public ConfigDb(IDataLibraryConfig config, JObject namedConfig, string session)
		{
			// Cloning keeps the merges below confined to this instance rather than altering the
			// database held by the config object.
			InternalConfig = (config.InternalConfigDb.DeepClone() as JObject);
			// The "{session}.default" entry names the environment; if session is S and S.default
			// holds E, the next line selects the object at S.E.
			string defaultEnv = InternalConfig?.SelectToken($"{session}.default")?.ToString();
			// SessionConfigDb is a child of the clone, not a separate copy, so the named-config
			// merge below is also visible through InternalConfig.
			SessionConfigDb = InternalConfig?.SelectToken($"{session}.{defaultEnv}") as JObject;

			// merge appKey config to default config if exist
			if (namedConfig != null) SessionConfigDb.Merge(namedConfig, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Merge });

			// merge session json config to internal config db
			// apis and delivery
			if (InternalConfig == null) return;

			// Only object-valued sections are merged, and only into sections the clone already
			// has; MergeArrayHandling.Merge combines arrays index by index instead of replacing
			// them.
			if (SessionConfigDb[Apis] is JObject apis)
			(InternalConfig[Apis] as JObject)?.Merge(apis, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Merge });

			if (SessionConfigDb[Delivery] is JObject delivery)
			(InternalConfig[Delivery] as JObject)?.Merge(delivery, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Merge });

			// content
			if (SessionConfigDb[Content] is JObject content)
			(InternalConfig[Content] as JObject)?.Merge(content, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Merge });
		}

		public string BaseUrl
		{
			get
			{
				// Read lazily on first access; once the setter assigns a value, "base-url" is no
				// longer consulted, while a missing entry leaves null and is looked up again on
				// every read.
				_baseUrl ??= SessionConfigDb["base-url"]?.ToString();
				return _baseUrl;
			}
			set => _baseUrl = value;
		}

		/// <summary>
		/// The param is a dotted path under "delivery", so "a.b" resolves delivery.a.b after
		/// session overrides have been merged.
		/// </summary>
		public JToken DeliveryParam(string param) => InternalConfig.SelectToken($"{Delivery}.{param}");

		public JToken ContentParam(string param) => InternalConfig.SelectToken($"{Content}.{param}");

		public string ApiUrl(string api, string endpoint)
		{
			string endpointUrl = null;
			// Returns null unless both the api object and its endpoint entry exist.
			if ((InternalConfig.SelectToken($"{Apis}.{api}") is JObject apis) && (apis.SelectToken($"{Endpoints}.{endpoint}") is JToken target))
			{
				endpointUrl = string.Format("{0}{1}", apis[Url], target);
			}
			return endpointUrl;
		}

		public string SessionUrl(string api, string endpoint)
		{
			// Unlike ApiUrl this reads the session object and prefixes BaseUrl.
			JToken target = SessionConfigDb.SelectToken(api) as JObject;
			return $"{BaseUrl}{target?[Url]}{target?[Endpoints]?[endpoint]}";
		}

		public bool SessionParam(string param, bool defaultVal)
		{
			bool value = defaultVal;

			JToken jParam = SessionParam(param);
			if (jParam != null)
			{
				try
				{
					// A value that does not convert to bool throws here; the catch keeps
					// defaultVal.
					value = jParam.Value<bool>();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Failed to process configuration parameter: " + param + ".  Ignoring.");
				}
			}

			return value;
		}

		public string SessionParam(string param, string defaultVal)
		{
			string value = defaultVal;

			JToken jParam = SessionParam(param);
			if (jParam != null)
			{
				try
				{
					// For an object or array token this yields its JSON text rather than failing.
					value = jParam.ToString();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Failed to process configuration parameter: " + param + ".  Ignoring.");
				}
			}

			return value;
		}

		public int SessionParam(string param, int defaultVal)
		{
			int value = defaultVal;

			JToken jParam = SessionParam(param);
			if (jParam != null)
			{
				try
				{
					value = jParam.Value<int>();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Failed to process configuration parameter: " + param + ".  Ignoring.");
				}
			}

			return value;
		}

		/// <summary>
		/// The param is a JSON path relative to the session's environment object.
		/// </summary>
		public JToken SessionParam(string param) => SessionConfigDb.SelectToken(param);

		public string ApiParam(string param, string defaultVal)
		{
			string value = defaultVal;

			JToken jParam = ApiParam(param);
			if (jParam != null)
			{
				try
				{
					value = jParam.ToString();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Failed to process configuration parameter: " + param + ".  Ignoring.");
				}
			}

			return value;
		}

		public int ApiParam(string param, int defaultVal)
		{
			int value = defaultVal;

			JToken jParam = ApiParam(param);
			if (jParam != null)
			{
				try
				{
					value = jParam.Value<int>();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Failed to process configuration parameter: " + param + ".  Ignoring.");
				}
			}

			return value;
		}

		public bool ApiParam(string param, bool defaultVal)
		{
			bool value = defaultVal;

			JToken jParam = ApiParam(param);
			if (jParam != null)
			{
				try
				{
					value = jParam.Value<bool>();
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Failed to process configuration parameter: " + param + ".  Ignoring.");
				}
			}

			return value;
		}

		/// <summary>
		/// Paths are relative to "apis" in the merged clone, so session overrides already apply.
		/// </summary>
		public JToken ApiParam(string param) => InternalConfig.SelectToken($"{Apis}.{param}");

		public override string ToString() => SessionConfigDb.ToString();
	}
}
