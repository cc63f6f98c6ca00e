using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// Builds a desktop session from configuration. The fluent setters store values in
    /// RequestParams and return this, so calls can be chained before GetSession.
    /// </summary>
    internal class DesktopSessionDefinition : IDesktopSessionDefinition
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #region Global Configuration constants

        private const string DesktopSessionStanza = "sessions.desktop";
        private const string DefaultStanza = "default";
        #endregion

        /// <summary>
        /// The public constructor for a given desktop session session name.
        /// </summary>
        /// <param name="sessionName">The session stanza name from within the configuration file.</param>
        public DesktopSessionDefinition(string sessionName)
        {
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig());
        }

        /// <summary>
        /// The public constructor for a given desktop session session name.
        /// </summary>
        /// <param name="sessionName">The session stanza name from within the configuration file.</param>
        /// <param name="config">A configuration represented as a <see cref="JObject"/></param>
        public DesktopSessionDefinition(string sessionName, JObject config)
        {
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(config));
        }

        /// <summary>
        /// The public constructor for a given desktop session from an active <see cref="Stream"/>.
        /// </summary>
        /// <param name="sessionName">The session stanza name from within the configuration file.</param>
        /// <param name="stream">A stream, such as from a file, containing a JSON formatted configuration</param>
        /// <param name="resourceName">the location of the stream/configuration.</param>
        public DesktopSessionDefinition(string sessionName, Stream stream, string resourceName)
        {
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(stream, resourceName));
        }

        /// <summary>
        /// The public constructor for a given desktop session from an active <see cref="JObject"/>.
        /// </summary>
        /// <param name="config">A configuration represented as a <see cref="JObject"/></param>
        public DesktopSessionDefinition(JObject config)
        {
            // Constructors without a session name leave SessionName null, so GetSession falls back
            // to the default stanza.
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(config));
        }

        /// <summary>
        /// The public constructor for a given desktop session from an active <see cref="Stream"/>.
        /// </summary>
        /// <param name="stream">A stream, such as from a file, containing a JSON formatted configuration</param>
        /// <param name="resourceName">the location of the stream/configuration.</param>
        public DesktopSessionDefinition(Stream stream, string resourceName)
        {
            Initializer.GlobalInitializer();
            RequestParams = new Params(new DataLibraryConfig(stream, resourceName));
        }

        /// <summary>
        /// The constructor for the core <see cref="DataLibraryConfig"/>.
        /// </summary>
        /// <param name="sessionName">The session stanza name from within the configuration file.</param>
        /// <param name="config">A global configuration defining all aspects of the Data Library for .Net</param>
        internal DesktopSessionDefinition(string sessionName, IDataLibraryConfig config)
        {
            SessionName = sessionName;
            Initializer.GlobalInitializer();
            RequestParams = new Params(config);
        }

        /// <summary>
        /// Factory Constructed request parameters.
        /// </summary>
        internal Params RequestParams { get; }
        public string SessionName { get; set; }

        /// <inheritdoc />
        /// <param name="appName"><inheritdoc cref="App.Key.AppKey" path="/param[@name='appName']"/></param>
        public IDesktopSessionDefinition AppName(string appName)
        {
            RequestParams.AppName = appName;
            return this;
        }

        /// <inheritdoc />
        /// <param name="appKey"><inheritdoc cref="App.Key.AppKey" path="/param[@name='appKey']"/></param>
        public IDesktopSessionDefinition AppKey(string appKey)
        {
            RequestParams.AppKey = appKey;
            return this;
        }

        /// <inheritdoc />
        /// <param name="ports">The corresponding HTTP port used to connect</param>
        public IDesktopSessionDefinition Port(params int[] ports)
        {
            RequestParams.Ports = ports;
            return this;
        }

        /// <inheritdoc />
        /// <param name="ports">The corresponding HTTP port to be used for connection</param>
        public IDesktopSessionDefinition Port(IEnumerable<string> ports)
        {
            // A null sequence passes a null array through. A non-numeric entry makes int.Parse
            // throw FormatException, and a value outside the int range throws OverflowException.
            return Port(ports?.Select((x) => int.Parse(x)).ToArray());
        }

        /// <inheritdoc />
        public IDesktopSession GetSession()
        {
            // This stays null when there is no user configuration or no matching stanza. The
            // session is then built with a null stanza rather than failing.
            JObject defaultSession = null;
            if (RequestParams.Config.UserConfigDb != null)
            {
                var sessionName = SessionName;

                // A null name or "default" is resolved indirectly: sessions.desktop.default holds
                // the name of another stanza. For example, default = "workspace" loads
                // sessions.desktop.workspace.
                if (sessionName == null || sessionName == DefaultStanza)
                {
                    JToken token =
                        RequestParams.Config.UserConfigDb.SelectToken(DesktopSessionStanza + "." + DefaultStanza);

                    // Only a scalar value is taken as a stanza name. An object or array at
                    // "default" is logged and ignored, leaving no stanza.
                    if (token is JValue)
                    {
                        sessionName = token.ToString();
                        defaultSession =
                            RequestParams.Config.UserConfigDb.SelectToken(DesktopSessionStanza + "." + token) as JObject;
                    }
                    else if (token != null)
                    {
                        logger.Warn($"Failed to load desktop session with user configuration. Session name is not a string: {token}");
                    }
                }
                else
                {
                    // The name is joined into a JSON path, so a name containing a dot is read as a
                    // nested path. A result that is not an object counts as missing.
                    defaultSession =
                        RequestParams.Config.UserConfigDb.SelectToken("sessions.desktop." + sessionName) as JObject;
                }

                // A missing stanza is only logged when a name was given or resolved. An absent
                // "default" entry with no name stays silent.
                if (defaultSession != null)
                {
                    logger.Info("Using the desktop session stanza: [" + sessionName + "] within configuration");
                }
                else if (sessionName != null)
                {
                    logger.Warn("Failed to load desktop session: [" + sessionName + "] within configuration. Ignoring.");
                }
            }

            return new DesktopSessionCore(RequestParams, defaultSession, null, null);
        }

        /// <summary>
        /// Explicit interface implementation, so ISessionDefinition callers get the same desktop
        /// session.
        /// </summary>
        ISession ISessionDefinition.GetSession()
        {
            return GetSession();
        }

        #region Construction Helper Classes

        internal class Params : IDesktopSessionDefinitionParams
        {
            private readonly IDataLibraryConfig _config;

            public Params(IDataLibraryConfig config)
            {
                _config = config;
            }

            public string AppName { get; set; }

            public string AppKey { get; set; }

            public int[] Ports { get; set; }

            public IDataLibraryConfig Config
            {
                get { return _config; }
            }

            override public string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("\tAppKey: " + AppKey);
                sb.AppendLine("\tPort(s): " + String.Join(",", Ports ?? new int[0]));
                sb.AppendLine("}");

                return sb.ToString();
            }
        }
        #endregion
    }
}
