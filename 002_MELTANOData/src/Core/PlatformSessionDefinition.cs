using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// Platform session definition - Provides the interface to configure and Get an ISession.
    /// Platform Session returned by GetSession is unauthenticated until an Open operation is invoked.
    /// </summary>
    /// <example>
    /// <code>
    ///PlatformSessionDefinition sessionDefinition = new PlatformSessionDefinition("test_session");
    ///sessionDefinition.OAuthGrantType(new PasswordGrant
    /// {
    ///     Username = "machine_id-or-email@domain.com",
    ///     Password = "user-password",
    ///     ClientId = "client-id",
    ///     ClientSecret = "client-password"
    /// }).Host("https://selected-hostname:port");
    /// 
    /// var session = sessionDefinition.GetSession();
    /// session.Open(); // Synchronous example.
    /// 
    /// var pricingInstance = session.OpenPricing() .SetFields("Bid", "Ask","DSPLY_NAME") .Open();
    /// 
    ///var dataResponse = await pricingInstance.GetDataAsync("EUR=");
    ///Console.WriteLine(dataResponse);
    ///
    /// //Close instance, session when done.
    /// await pricingInstance.CloseAsync().ConfigureAwait(false);
    /// await session.CloseAsync().ConfigureAwait(false);
    /// 
    /// </code>
    /// </example>
    internal class PlatformSessionDefinition : IPlatformSessionDefinition
    {
        #region Params

        /// <summary>
        /// Used externally only for unit-testing.  Do not use!
        /// </summary>
        internal class Params : IPlatformSessionDefinitionParams
        {
            /// <summary>
            /// The configuration is fixed at construction. The other properties remain settable
            /// through the fluent methods and stay null until set.
            /// </summary>
            private readonly IDataLibraryConfig _config;

            /// <summary>
            /// Create a new Params instance.
            /// </summary>
            /// <param name="config"><see cref="IDataLibraryConfig"/></param>
            public Params(IDataLibraryConfig config)
            {
                _config = config;
            }

            /// <inheritdoc />
            public IGrant? Grant { get; set; }

            /// <inheritdoc />
            public string? AppName { get; set; }

            /// <inheritdoc />
            public string? AppKey { get; set; }

            /// <inheritdoc />
            public bool? TakeSignonControl { get; set; }

            /// <inheritdoc />
            public string? Host { get; set; }

            /// <inheritdoc />
            public string? DacsUser { get; set; }

            /// <inheritdoc />
            public string? DacsPosition { get; set; }

            /// <inheritdoc />
            public string? DacsAppId { get; set; }
            
            /// <inheritdoc />
            public IDataLibraryConfig Config => _config;
            
            /// <inheritdoc />
            public override string ToString()
            {
                // One field per line between braces, for log output. Grant is written with its own
                // ToString.
                var buffer = new StringBuilder();
                buffer.AppendLine("{");
                buffer.AppendLine($"\tGrant: {Grant}");
                buffer.AppendLine($"\tAppKey: {AppKey}");
                buffer.AppendLine($"\tHost: {Host}");
                buffer.AppendLine($"\tDacsUser: {DacsUser}");
                buffer.AppendLine($"\tDacsPosition: {DacsPosition}");
                buffer.AppendLine($"\tDacsAppId: {DacsAppId}");
                buffer.AppendLine($"\tTakeSignonControl: {TakeSignonControl}");
                buffer.AppendLine("}");

                return buffer.ToString();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// User configuration section stanza for platform sessions.
        /// </summary>
        private const string PlatformSessionStanza = "sessions.platform";

        /// <summary>
        /// Predefined set of possible stanzas within the platform session stanza.
        /// </summary>
        private const string DefaultStanza = "default";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Session definition parameters that are used to get a session.
        /// </summary>
        public Params RequestParams { get; }

        /// <inheritdoc />
        public string? SessionName { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// PlatformSessionDefinition Constructor.
        /// </summary>
        /// <param name="sessionName">Session name string</param>
        public PlatformSessionDefinition(string? sessionName)
        {
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            // This constructor builds a DataLibraryConfig with no arguments. The overloads pass a
            // JObject or a stream instead.
            RequestParams = new Params(new DataLibraryConfig());
        }

        /// <summary>
        /// Create a session definition using the provided configuration.
        /// This constructor allows users to modify the default configuration outside of the search mechanism employed by the library (json stream parameter).
        /// This method will be used by the library to search for appKey using default reference search.
        /// Further user configurable parameters will be defined within the config file.
        /// <br />1. Environment Variable (<c>MELTANO_DATA_CONFIG</c>)
        /// <br />2. Local Application Data
        /// <br />3. Roaming Application Data
        /// <br />4. Local Application Directory
        /// <br />5. XDG
        /// </summary>
        ///  <param name="sessionName">Session name string</param>
        /// <param name="config">Session configuration in JSON object</param>
        public PlatformSessionDefinition(string? sessionName, JObject config)
        {
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(config));
        }

        /// <summary>
        /// Create a session definition using the provided configuration.
        /// This constructor allows users to modify the default configuration outside of the search mechanism employed by the library (stream of json).
        /// This method will be used by the library to search for appKey using default reference search.
        /// Further user configurable parameters will be defined within the config file.
        /// <br />1. Environment Variable (<c>MELTANO_DATA_CONFIG</c>)
        /// <br />2. Local Application Data
        /// <br />3. Roaming Application Data
        /// <br />4. Local Application Directory
        /// <br />5. XDG
        /// </summary>
        /// <param name="sessionName">Session name string</param>
        /// <param name="stream">Session configuration stream in JSON string format.</param>
        /// <param name="resourceName">Resource name within the assembly.</param>
        public PlatformSessionDefinition(string? sessionName, Stream stream, string resourceName)
        {
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(stream, resourceName));
        }

        /// <summary>
        /// Create a session definition using the provided configuration.
        /// This constructor allows users to modify the default configuration outside of the search mechanism employed by the library (json stream parameter).
        /// This method will be used by the library to search for appKey using default reference search.
        /// appKey must be defined in the configuration file to create a Platform Session successfully.
        /// Further user configurable parameters will be defined within the config file.
        /// <br />1. Environment Variable (<c>MELTANO_DATA_CONFIG</c>)
        /// <br />2. Local Application Data
        /// <br />3. Roaming Application Data
        /// <br />4. Local Application Directory
        /// <br />5. XDG
        /// </summary>
        /// <param name="config">Session configuration in JSON object</param>
        public PlatformSessionDefinition(JObject config)
        {
            // Constructors without a session name leave SessionName null, so GetSession falls back
            // to the "default" stanza.
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(config));
        }

        /// <summary>
        /// Create a session definition using the provided configuration.
        /// This constructor allows users to modify the default configuration outside of the search mechanism employed by the library (stream of json).
        /// This method will be used by the library to search for appKey using default reference search.
        /// appKey must be defined in the configuration file to create a Platform Session successfully.
        /// Further user configurable parameters will be defined within the config file.
        /// <br />1. Environment Variable (<c>MELTANO_DATA_CONFIG</c>)
        /// <br />2. Local Application Data
        /// <br />3. Roaming Application Data
        /// <br />4. Local Application Directory
        /// <br />5. XDG
        /// </summary>
        /// <param name="stream">Session configuration stream in JSON string format.</param>
        /// <param name="resourceName">Resource name within the assembly.</param>
        public PlatformSessionDefinition(Stream stream, string resourceName)
        {
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(stream, resourceName));
        }

        /// <summary>
        /// Create a session definition using the provided configuration and session name.
        /// </summary>
        /// <param name="sessionName">Session name string</param>
        /// <param name="config"><see cref="IDataLibraryConfig"/></param>
        internal PlatformSessionDefinition(string? sessionName, IDataLibraryConfig config)
        {
            // Internal callers can supply a configuration object they have already built.
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            RequestParams = new Params(config);
        }

        #endregion

        /// <summary>
        /// Set grant type for the session.
        /// </summary>
        public IPlatformSessionDefinition OAuthGrantType(IGrant grant)
        {
            // Each setter overwrites the previous value and returns this, so calls chain as in the
            // class example. The last call to a setter wins.
            RequestParams.Grant = grant;
            return this;
        }

        /// <summary>
        /// Set for Platform Session AppName string value.
        /// </summary>
        public IPlatformSessionDefinition AppName(string? appName)
        {
            RequestParams.AppName = appName;
            return this;
        }

        /// <summary>
        /// Set for Platform Session AppKey string value.
        /// </summary>
        public IPlatformSessionDefinition AppKey(string? appKey)
        {
            RequestParams.AppKey = appKey;
            return this;
        }

        /// <summary>
        /// Set for Platform Session DacsApplicationID string value.
        /// </summary>
        public IPlatformSessionDefinition DacsApplicationID(string? applicationId)
        {
            RequestParams.DacsAppId = applicationId;
            return this;
        }

        /// <summary>
        /// Set for Platform Session DacsPosition string value.
        /// </summary>
        public IPlatformSessionDefinition DacsPosition(string? position)
        {
            RequestParams.DacsPosition = position;
            return this;
        }

        /// <summary>
        /// Set for Platform Session DacsUserName string value.
        /// </summary>
        public IPlatformSessionDefinition DacsUserName(string? username)
        {
            RequestParams.DacsUser = username;
            return this;
        }

        /// <summary>
        /// Set for Platform Session Host string value.
        /// </summary>
        public IPlatformSessionDefinition Host(string? host)
        {
            RequestParams.Host = host;
            return this;
        }

        /// <summary>
        /// Set for Platform Session TakeSignonControl bool value.
        /// </summary>
        public IPlatformSessionDefinition TakeSignonControl(bool takeControl)
        {
            // The property stays null until this is called. This setter always stores a concrete
            // true or false.
            RequestParams.TakeSignonControl = takeControl;
            return this;
        }

        /// <summary>
        /// Retrieve PlatformSession object.
        /// </summary>
        public IPlatformSession GetSession()
        {
            // Stays null when there is no user configuration or no matching stanza.
            // PlatformSessionCore then receives null.
            JObject? sessionConfig = null;

            if (RequestParams.Config.UserConfigDb != null)
            {
                var sessionName = SessionName;
                // A null name and the name "default" are handled alike. The "default" entry holds
                // the name of another stanza, not settings. Example: with
                // {"sessions":{"platform":{"default":"s1","s1":{...}}}}, the name becomes "s1" and
                // sessionConfig is the "s1" object.
                if (sessionName == null || sessionName == DefaultStanza)
                {
                    JToken? defaultSession = RequestParams.Config.UserConfigDb.SelectToken($"{PlatformSessionStanza}.{DefaultStanza}"); 
                    // Only a scalar value is taken as a stanza name. An object or array is logged
                    // and ignored, and a missing key leaves the name null with nothing logged.
                    if (defaultSession is JValue)
                    {
                        sessionName = defaultSession.ToString();
                        // If the named stanza is missing or is not an object, sessionConfig stays
                        // null and the warning below is logged.
                        sessionConfig = RequestParams.Config.UserConfigDb.SelectToken($"{PlatformSessionStanza}.{defaultSession}") as JObject;
                    }
                    else if (defaultSession != null)
                    {
                        logger.Warn($"Failed to load platform session with user configuration. Session name is not a string: {defaultSession}");
                    }
                }
                else
                    sessionConfig = RequestParams.Config.UserConfigDb.SelectToken($"{PlatformSessionStanza}.{sessionName}") as JObject;

                // Nothing is logged when no name was given and no default is configured.
                if (sessionConfig != null)
                    logger.Info($"Using the platform session stanza: [{sessionName}] within configuration");
                else if (sessionName != null)
                    logger.Warn($"Failed to find the platform session: [{sessionName}] within configuration. Ignoring.");
            }

            // The values set through the fluent methods are passed alongside the stanza. This
            // method does not merge the two.
            return new PlatformSessionCore(RequestParams, sessionConfig);
        }

        /// <inheritdoc />
        ISession ISessionDefinition.GetSession()
        {
            return GetSession();
        }
    }
}
