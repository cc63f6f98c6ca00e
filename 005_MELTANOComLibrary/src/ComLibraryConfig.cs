/*
 * Builds a single JSON configuration object for the library: the constructor first loads a JSON
 * document embedded in the assembly, then merges an optional user file over it. The embedded
 * document is required, and if it is absent or fails to parse, a fatal message is logged and the
 * constructor throws, so a constructed instance always holds a non-null database. The user file is
 * optional and any problem with it is only logged. Callers read the merged result through
 * ConfigDb.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Reflection;
using System.Resources;

namespace MELTANO.ComLibrary
{
    /// <summary>
    /// A database for configuration of the environment.
    /// </summary>
    internal class ComLibraryConfig
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null until LoadInternalConfig succeeds, and LoadUserConfig merges into it, so it
        /// must be set first.
        /// </summary>
        private JObject _configDb = null;

        /// <summary>
        /// A database for configuration of the environment.
        /// </summary>
        public ComLibraryConfig()
        {
            // Order matters: the user merge dereferences _configDb, which only the internal load
            // creates.
            LoadInternalConfig();
            LoadUserConfig();
        }

        private void LoadInternalConfig()
        {
            if (_configDb == null)
            {
                string errorMessage = null;
                try
                {
                    // Only the first embedded resource is read. With no embedded resources at all,
                    // _configDb stays null and the check below throws.
                    var resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                    if (resourceNames.Length > 0)
                    {
                        using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNames[0]))
                        {
                            _configDb = LoadStream(resourceStream, "internal");
                        }
                    }
                }
                catch (Exception e)
                {
                    errorMessage = $"Failed to process internal configuration database: {e.Message}";
                }

                // A null database here means either an exception was caught or LoadStream returned
                // null after logging its own warning. In the second case errorMessage is still
                // null and the generic message is used.
                if (_configDb == null)
                {
                    if (errorMessage == null)
                        errorMessage = $"Failed to locate the internal configuration database.";

                    logger.Fatal(errorMessage);
                    throw new InvalidOperationException(errorMessage);
                }
            }
        }

        public void LoadUserConfig()
        {
            // The file is looked up in the directory of the assembly that contains
            // WorkspaceSession, and nothing happens if it is absent.
            string pathName = Path.Combine(Path.GetDirectoryName(typeof(WorkspaceSession).Assembly.Location), "meltano-com.config.json");
            if (File.Exists(pathName))
            {
                try
                {
                    JObject userConfig = JObject.Parse(File.ReadAllText(pathName));
                    logger.Info($"Successfully loaded the application configuration database: {pathName}.");
                    // Values in the user file replace embedded ones at the same path. With
                    // MergeArrayHandling.Merge, arrays are combined item by item by index rather
                    // than replaced, so a one-element user array changes only the first element of
                    // an embedded array.
                    _configDb.Merge(userConfig, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Merge
                    });
                }
                catch (Exception e)
                {
                    // A malformed user file is logged and skipped, leaving the embedded
                    // configuration in effect.
                    logger.Warn(e, $"Failed to load the user-specified configuration database: {pathName}.  Ignoring.");
                }
            }
        }

        public JObject ConfigDb
        {
            get
            {
                return _configDb;
            }
        }

        private JObject LoadStream(Stream resourceStream, string resourceName)
        {
            try
            {
                // Seekable streams are rewound so that parsing starts at the first byte.
                if (resourceStream.CanSeek)
                {
                    resourceStream.Seek(0, SeekOrigin.Begin);
                }
                JObject db = JObject.Load(new Newtonsoft.Json.JsonTextReader(new StreamReader(resourceStream)));
                if (db != null)
                {
                    logger.Info($"Successfully loaded the Stream:[{resourceName}] configuration database.");
                    return db;
                }
                else
                    logger.Warn($"Failed to load configuration Stream: {resourceName}");
            }
            catch (Exception e)
            {
                // Failures, including content that is not a JSON object, are swallowed here and
                // reported to the caller as a null return.
                logger.Warn(e, $"Failed to load the Stream:[{resourceName}] configuration database.  Ignoring.");
            }
            return null;
        }
    }
}
