/*
 * Loads two JSON configuration databases. The internal one comes from the first embedded manifest
 * resource and is held in a static field. The user one is supplied per instance or found on disk.
 * Every constructor first ensures the internal database exists and throws if it cannot be loaded.
 * GetConfig passes this object to ConfigDb, which clones the internal database per session.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ILogger = NLog.ILogger;

namespace MELTANO.Data.Core
{
	internal sealed class DataLibraryConfig : IDataLibraryConfig
	{
		private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

		private const string DefaultConfig = "meltano-data.config.json";

		private const string ConfigEnvVar = "LD_LIB_CONFIG_FILE";

		/// <summary>
		/// Loaded by the first constructor call and reused by every later instance.
		/// </summary>
		private static JObject _internalConfigDb;

		private JObject _userConfigDb;

		public DataLibraryConfig()
		{
			LoadInternalConfig();
			LoadUserConfig();
		}

		public DataLibraryConfig(JObject config)
		{
			LoadInternalConfig();
			logger.Info("Successfully loaded the JSON configuration database.");
			_userConfigDb = config;
		}

		public DataLibraryConfig(Stream config, string resourceName = null)
		{
			LoadInternalConfig();
			// Without a resourceName, the stream's ToString labels the log messages.
			_userConfigDb = LoadStream(config, resourceName == null ? config.ToString() : resourceName);
		}

		private static void LoadInternalConfig()
		{
			if (_internalConfigDb == null)
			{
				string errMsg = null;
				try
				{
					string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();
					if (resources.Any())
					{
						// Only the first manifest resource name is read, so the configuration must
						// be whichever resource is listed first.
						using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resources[0]))
						{
							_internalConfigDb = LoadStream(resourceStream, "internal");
						}
					}
				}
				catch (Exception ex)
				{
					errMsg = "Failed to process internal configuration database: " + ex.Message;
				}

				// Fail if can't find internal
				if (_internalConfigDb == null)
				{
					if (errMsg == null)
					{
						errMsg = "Failed to locate the internal configuration database.";
					}
					logger.Fatal(errMsg);
					throw new InvalidOperationException(errMsg);
				}
			}
		}

		public void LoadUserConfig()
		{
			// Search order is the environment variable's path, the current directory, then the
			// user profile; the first file that parses wins. If none is found, _userConfigDb keeps
			// its previous value.
			if (ReadConfigEnv(out JObject foundConfig) ||
				ReadConfigFile(Environment.CurrentDirectory + "/" + DefaultConfig, out foundConfig) ||
				ReadConfigFile(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/" + DefaultConfig, out foundConfig))
			{
				_userConfigDb = foundConfig;
			}
		}

		public IConfigDb GetConfig(JObject namedConfig, string session) => new ConfigDb(this, namedConfig, session);

		public JObject UserConfigDb => _userConfigDb;

		public JObject InternalConfigDb => _internalConfigDb;

		private static JObject LoadStream(Stream resourceStream, string resourceName)
		{
			try
			{
				if (resourceStream.CanSeek)
				{
					// Rewinding lets a stream that has already been read be loaded again;
					// non-seekable streams are read from their current position.
					resourceStream.Seek(0, SeekOrigin.Begin);
				}
				JObject foundConfig = JObject.Load(new JsonTextReader(new StreamReader(resourceStream)));
				if (foundConfig != null)
				{
					logger.Info("Successfully loaded the Stream:[" + resourceName + "] configuration database.");
					return foundConfig;
				}
				logger.Warn("Failed to load configuration Stream: " + resourceName);
			}
			catch (Exception ex)
			{
				logger.Warn(ex, "Failed to load the Stream:[" + resourceName + "] configuration database.  Ignoring.");
			}

			return null;
		}

		private static bool ReadConfigEnv(out JObject json)
		{
			string configFile = Environment.GetEnvironmentVariable(ConfigEnvVar);
			if (configFile != null)
			{
				if (logger.IsEnabled(LogLevel.Debug))
				{
					logger.Debug($"Found env: { ConfigEnvVar }.  Attempting to locate config: { configFile }");
				}
				// Surrounding double quotes are stripped, so a quoted path such as "\"cfg.json\""
				// becomes cfg.json.
				return ReadConfigFile(configFile.Trim('"'), out json);
			}
			if (logger.IsEnabled(LogLevel.Debug))
			{
				logger.Debug($"Environment var: { ConfigEnvVar } not defined.  Ignoring.");
			}

			json = null;
			return false;
		}

		private static bool ReadConfigFile(string config, out JObject json)
		{
			json = null;
			if (config != null)
			{
				if (File.Exists(config))
				{
					try
					{
						json = JObject.Parse(File.ReadAllText(config));
						logger.Info("Successfully loaded the application configuration database: " + config + ".");
					}
					catch (Exception ex)
					{
						logger.Warn(ex, "Failed to load the application configuration database: " + config + ".  Ignoring.");
					}
				}
				else if (logger.IsEnabled(LogLevel.Debug))
				{
					logger.Debug($"Unable to locate config file: {config}.  Ignoring.");
				}
			}
			// True only when the file exists and parses; a missing file or invalid JSON leaves
			// json null and returns false.
			return json != null;
		}
	}
}
