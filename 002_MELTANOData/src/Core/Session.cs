using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// The ISession instance defines the connection parameters to a given
    /// session and acts as an object instance to interact with that session.
    /// A session can be opened and closed and provides utilities such as
    /// callback registration to receive session status change notifications.
    /// The state of the session indicates the ability for the DAL to interact
    /// with the Data Services.
    /// </summary>
    public static class Session
    {
        internal const string Contents = "Contents";
        internal const string Exception = "Exception";
        internal const string DefaultSessionName = "sessions.default"; // Default session

        /// <summary>
        /// Gets an `ISessionDefinition` instance for the named session.
        /// Ignites the Configuration system and uses the session name to identify specific
        /// overrides for the session and its underlying components.
        /// </summary>
        /// <param name="sessionName">The name of the configuration section that includes specific overrides for a given named session</param>
        /// <returns>An `ISessionDefinition` instance for the named session</returns>
        public static ISessionDefinition Definition(string? sessionName = null)
        {
            // GlobalInitializer runs before the config object is built, so every Definition
            // overload starts from the same global setup.
            Initializer.GlobalInitializer();
            return DefineSession(new DataLibraryConfig(), sessionName);
        }

        /// <summary>
        /// Gets an `ISessionDefinition` instance for the named session and `JObject` configuration.
        /// </summary>
        /// <param name="sessionName">The name of the configuration section that includes specific overrides for a given named session</param>
        /// <param name="config">A `JObject` containing the overrides for the Configuration system</param>
        /// <returns>An `ISessionDefinition` instance for the named session</returns>
        public static ISessionDefinition Definition(string sessionName, JObject config)
        {
            Initializer.GlobalInitializer();
            return DefineSession(new DataLibraryConfig(config), sessionName);
        }

        /// <summary>
        /// Gets an `ISessionDefinition` instance for the named session. Add a stream providing configuration to include in the configuration system.
        /// </summary>
        /// <param name="sessionName">The name of the configuration section that includes specific overrides for a given named session</param>
        /// <param name="stream">A Stream providing configuration overrides to include in the Configuration system</param>
        /// <param name="resourceName">The name of the stream that is being provided</param>
        /// <returns>An `ISessionDefinition` instance for the named session</returns>
        public static ISessionDefinition Definition(string sessionName, Stream stream, string? resourceName = null)
        {
            Initializer.GlobalInitializer();
            return DefineSession(new DataLibraryConfig(stream, resourceName), sessionName);
        }

        /// <summary>
        /// Gets an `ISessionDefinition` instance using the `JObject` as configuration overrides to the Configuration system applied for the session.
        /// </summary>
        /// <param name="config">A `JObject` containing the overrides for the Configuration system</param>
        /// <returns>An `ISessionDefinition` instance for the named session</returns>
        public static ISessionDefinition Definition(JObject config)
        {
            Initializer.GlobalInitializer();
            return DefineSession(new DataLibraryConfig(config));
        }

        /// <summary>
        /// Gets an `ISessionDefinition` instance. Add a stream providing configuration to include in the configuration system.
        /// </summary>
        /// <param name="stream">A Stream providing configuration overrides to include in the Configuration system</param>
        /// <param name="resourceName">The name of the stream that is being provided</param>
        /// <returns>An `ISessionDefinition` instance for the named session</returns>
        public static ISessionDefinition Definition(Stream stream, string? resourceName = null)
        {
            Initializer.GlobalInitializer();
            return DefineSession(new DataLibraryConfig(stream, resourceName));
        }

        /// <summary>
        /// Resolves which session type to build. An explicit name wins, then the user
        /// configuration's "sessions.default", then the internal one's.
        /// </summary>
        private static ISessionDefinition DefineSession(IDataLibraryConfig config, string? namedSession = null)
        {
            if (namedSession == null)
            {
                // The null-conditional chain means a missing user config or a missing key both
                // fall through to the internal default.
                namedSession = config.UserConfigDb?.SelectToken(DefaultSessionName)?.ToString();
            }
            if (namedSession == null)
            {
                namedSession = config.InternalConfigDb?.SelectToken(DefaultSessionName)?.ToString();
                if (namedSession == null)
                {
                    // The internal configuration must always carry "sessions.default"; reaching
                    // here means the bundled defaults are incomplete.
                    throw new InvalidOperationException("Internal error. Missing 'sessions.default' from internal configuration");
                }
            }
            // A name such as "platform.ldp" splits into a type ("platform") and a sub-section
            // ("ldp"); with no dot, the sub-section is passed as null.
            var parts = namedSession.Split('.');

            // Only the first segment selects the type, compared case-insensitively. Segments after
            // the second are ignored.
            return parts[0].ToLower() switch
            {
                "platform" => PlatformSession.Definition(parts.Length > 1? parts[1] : null, config),
                "desktop" => DesktopSession.Definition(parts.Length > 1? parts[1] : null, config),
                _ => throw new InvalidOperationException($"Configuration error.  Value defined for {DefaultSessionName} ({parts[0]}) not valid. Supported values must be either 'platform' or 'desktop'"),
            };
        }

        /// <summary>
        /// Builds a readable message describing the state of the named session.
        /// </summary>
        /// <param name="state">The session state</param>
        /// <param name="sessionName">The name of the session</param>
        /// <returns>A message describing the session state</returns>
        public static string StateMsg(State state, string sessionName)
        {
            return state switch
            {
                State.Opened => sessionName + " is Opened",
                State.Closed => sessionName + " is Closed",
                State.Pending => sessionName + " is Pending",
                _ => sessionName + " is in an unknown state",
            };
        }

        /// <summary>
        /// A collection of constant values used in response messages returned by the OnEvent callback.
        /// Defines the different event codes that will be returned to the client application.
        /// </summary>
        public enum EventCode
        {
            /// <summary>
            /// Special label indicating no event to be reported
            /// </summary>
            None = 0,   // Special label for no event

            /// <summary>
            /// Value for EventCode which indicates that the Session state has been changed to Opened. The client application can call the Delivery interface to
            /// request data, subscribe to streaming services or send post/delete messages.
            /// <para>The eventMsg parameter would be an empty string because no related information needs to be sent along with the event.</para>
            /// </summary>
            StreamConnected = 1,

            /// <summary>
            /// Value for EventCode which indicates that the Session state is changed to Closed. Every live subscription would be paused
            /// and attempt to reconnect would begin. When the streaming service is reconnected, the session would be restored to the Opened state and
            /// call EventCode=StreamConnected/eventMsg="".
            /// <para>The eventMsg parameter would be an empty string because no related information needs to be sent along with the event.</para>
            /// </summary>
            StreamDisconnected = 2,

            /// <summary>
            /// Value for EventCode which indicates that the Session state is opened successfully. The client application will issue a callback to the supplied SessionCallbackEvent delegate.
            /// <para>The eventMsg parameter would include message list including health information, client context, and request processing diagnostics.</para>
            /// <para>The eventMsg parameter is a JSON string, the following is a sample event:
            /// eventMsg='{"AccessToken":"&lt;access-token&gt;", "TokenType": "Bearer", "ExpiresIn": 59, "IdentityId": "&lt;identity-id&gt;"}'</para>
            /// </summary>
            SessionAuthenticationSuccess = 3,

            /// <summary>
            /// Value for EventCode which indicates that the Session state is changed to Closed and failed to open. The client application can reissue the session open later after addressing the problem as indicated by code/eventMsg.
            /// </summary>
            SessionAuthenticationFailed = 4,

            /// <summary>
            /// Value for EventCode which indicates that the desktop session is changed to Opened, is in the start stage of RDP connection to Services, The client application will call the Delivery
            /// interface to request data, to subscribe streaming services, to send post/delete messages or to take the custom streaming functions such as login, reissue and ping.
            /// <para>The eventMsg parameter would include JSON string, which type is the protocol used by streaming connection and some additional information depending on each protocol, The following is the sample responseObj.</para>
            /// <para>eventMsg ='{"Protocol": "RDP", "ConsumerName": "TREP_CM_WL_UA_TRTH1_CLOUD"}'
            /// eventMsg ='{"Protocol": "OMM"}'</para>
            /// </summary>
            StreamAuthenticationSuccess = 5,

            /// <summary>
            /// Value for EventCode which indicates that the desktop session is changed to Opened, but a failure occurred in starting the RDP connection with Services. The client application can reissue the session open later after addressing the problem as indicated by code/eventMsg.
            /// </summary>
            StreamAuthenticationFailed = 6,

            /// <summary>
            /// Value for EventCode which indicates that the desktop session is changed to Opened, but a failure occurred in starting the RDP connection with Services when streaming power setting = true. The client application can reissue the session open later after addressing the problem as indicated by code/eventMsg.
            /// </summary>
            StreamDiscoveryFailed = 7,

            /// <summary>
            /// Value for EventCode
            /// </summary>
            TokenRefreshFailed = 8,

            /// <summary>
            /// Value for EventCode which indicates that the client application attempt to revoke token was interrupted by a failure
            /// </summary>
            TokenRevokeFailed = 9,

            /// <summary>
            /// Value for EventCode which indicates that the session connection was re-established after a loss.
            /// </summary>
            SessionConnectionReestablished = 10,

            /// <summary>
            /// Value for EventCode which indicates that the streaming connection is recovering its open streams.
            /// </summary>
            StreamingRecovering = 11,
        }

        /// <summary>
        /// A collection of constant values indicating the state of DAL Session.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Value for SessionState which indicates that the session has not (yet) been opened
            /// </summary>
            Closed,   // Not opened

            /// <summary>
            /// Value for SessionState which indicates that the session opening is in progress
            /// </summary>
            Pending,  // Open in progress

            /// <summary>
            /// Value for SessionState which indicates that the session is open and active.
            /// </summary>
            Opened,    // Open and active
        }

        /// <summary>
        /// Identifies what kind of `StreamingProtocol` that is being handled by the streaming services Session instance.
        /// </summary>
        internal enum StreamingProtocol
        {
            OMM,
            RDP,
            UNKNOWN,
        }

        /// <summary>
        /// Gets or sets a default ISession instance
        /// </summary>
        public static ISession? DefaultSession { get; set; } = null;

        /// <summary>
        /// Builds {"Error": err}, and adds "Details" only when details are given, so callers can
        /// test for the key's presence.
        /// </summary>
        internal static JObject PrepareStdError(string err, JObject? details = null)
        {
            JObject errObjRes = new() { { "Error", err } };
            if(details != null)
            {
                errObjRes["Details"] = details;
            }

            return errObjRes;
        }

        /// <summary>
        /// Flattens an exception into JSON: type name, message, the inner exception's message (one
        /// level only) and every Data entry.
        /// </summary>
        internal static JObject DefineExceptionObj(Exception e)
        {
            JObject? eObj = new()
            {
                ["ExceptionType"] = e.GetType().FullName,
                ["Message"] = e.Message
            };

            if (e.InnerException != null)
            {
                eObj["InnerExceptionMsg"] = e.InnerException.Message;
            }

            if (e.Data.Count > 0)
            {
                foreach (DictionaryEntry val in e.Data)
                {
                    // Data keys are used as JSON property names and can overwrite "Message" or
                    // "ExceptionType" if they collide. Null values become the string "null".
                    eObj[val.Key] = val.Value?.ToString() ?? "null";
                }
            }

            return eObj;
        }

        /// <summary>
        /// Like DefineExceptionObj, but without the type name or inner message. Data entries can
        /// overwrite "Message" here as well.
        /// </summary>
        internal static JObject DefineEntriesObj(Exception e)
        {
            JObject eObj = new()
            {
                ["Message"] = e.Message
            };

            if (e.Data.Count > 0)
            {
                foreach (DictionaryEntry val in e.Data)
                {
                    eObj[val.Key] = val.Value?.ToString() ?? "null";
                }
            }

            return eObj;
        }

        internal static JObject DefineContents(string contents)
        {
            JObject contentsObj = new()
            {
                [Contents] = contents
            };

            return contentsObj;
        }

        /// <summary>
        /// Replaces each "{NAME}" in the value with the environment variable NAME. Null input, or
        /// input with no braces, is returned unchanged.
        /// </summary>
        internal static string? ApplyEnvVar(string? value)
        {
            if (value != null)
            {
                // Non-greedy match, so "{A}/{B}" yields two matches, A and B, not one spanning
                // both. The one-second timeout bounds regex time on large input.
                var matched = Regex.Matches(value, @"{(.*?)}", RegexOptions.None, TimeSpan.FromMilliseconds(1000));

                if (matched.Count > 0)
                {
                    string replaceVal = value;
                    foreach (var m in matched.Cast<Match>())
                    {
                        // Find the system environment variables
                        var sysVar = Environment.GetEnvironmentVariable(m.Groups[1]?.Value);

                        // An unset variable returns null, and Replace with null removes the
                        // placeholder, so "{MISSING}x" becomes "x". A repeated placeholder is
                        // replaced on its first match, and later matches find nothing left.
                        replaceVal = replaceVal.Replace(m.Value, sysVar);
                    }
                    return replaceVal;
                }
            }

            return value;
        }

        /// <summary>
        /// Try to parse a DateTime from a JToken
        /// </summary>
        /// <param name="token">Token witch DateTime value</param>
        /// <param name="result">DateTime</param>
        internal static bool TryParseDateTimeFromToken(JToken? token, out DateTime result)
        {
            // result stays default(DateTime) on every false return.
            result = default;

            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            // JSON.NET may already have parsed ISO-looking strings into Date tokens, so those are
            // taken directly.
            if (token.Type == JTokenType.Date)
            {
                result = token.Value<DateTime>();
                return true;
            }

            // Strings are parsed with the invariant culture and RoundtripKind, so the "Z" and
            // offset suffixes keep their DateTimeKind. Any other token type returns false.
            if (token.Type == JTokenType.String && DateTime.TryParse(token.Value<string>(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime date))
            {
                result = date;
                return true;
            }

            return false;
        }
    }
}
