using Newtonsoft.Json.Linq;
using System.IO;


namespace MELTANO.Data.Core
{
    /// <summary>
    /// The PlatformSession factory is used to create an instance of <see cref="IPlatformSessionDefinition"/>, which is then used either
    /// directly or by being passed into the <see cref="IPlatformSession.CreateSession(IPlatformSessionDefinition)"/> factory
    /// </summary>
    public static class PlatformSession
    {
        /// <summary>
        /// This PlatformSession.Definition factory is used to create an instance of <see cref="IPlatformSessionDefinition"/>, which allows
        /// for customization of the session definition object using optional filtering methods applied on <see cref="IPlatformSessionDefinition"/>.
        /// When the session has been defined, IInstanceDefinition.Open() must be called to complete various necessary actions to establish the platform session.
        /// Alternatively, IInstanceDefinition built object can be used in PlatformSession.CreateSession(IPlatformSessionDefinition), which can take in any configured <see cref="IPlatformSessionDefinition"/> based definition
        /// </summary>
        /// <param name="sessionName">The specific configuration target for this platform session.If null the default session name 'default' will be assumed </param>
        /// <returns><see cref="IPlatformSessionDefinition"/></returns>
        public static IPlatformSessionDefinition Definition(string sessionName = null)
        {
            // sessionName is passed on unchanged, including null. With no argument, Definition()
            // resolves to this overload.
            return new PlatformSessionDefinition(sessionName);
        }

        /// <summary>
        /// Define and create a platform session from a JToken containing the session config, filtered to the "sessionName"
        /// </summary>
        /// <param name="sessionName">The specific configuration target from within the Library config for this platform session.  If null the full configuration will be used</param>
        /// <param name="config">A JToken containing the session specific configuration</param>
        /// <returns>An IPlatformSession</returns>
        public static IPlatformSessionDefinition Definition(string sessionName, JObject config)
        {
            // Calling with a literal null as the second argument does not compile, because null
            // fits both JObject and Stream. Cast it to pick an overload.
            return new PlatformSessionDefinition(sessionName, config);
        }

        /// <summary>
        /// Define and create a platform session from a seekable stream containing the session configuration, filtered to the "sessionName"
        /// </summary>
        /// <param name="sessionName">The specific configuration target from within the Library config for this platform session.  If null the full configuration will be used</param>
        /// <param name="stream">A seekable stream containing the session configuration</param>
        /// <param name="resourceName">The file name of the resource being read.</param>
        /// <returns>An IPlatformSession</returns>
        public static IPlatformSessionDefinition Definition(string sessionName, Stream stream, string resourceName = null)
        {
            // resourceName is only forwarded and may be null. The stream is handed over as is,
            // with no seek or dispose done here.
            return new PlatformSessionDefinition(sessionName, stream, resourceName);
        }

        /// <summary>
        /// Define and create a platform session from a JToken containing the session config
        /// </summary>
        /// <param name="config">A JToken containing the session specific 'default' session configuration in JSON format</param>
        /// <returns>An IPlatformSession</returns>
        public static IPlatformSessionDefinition Definition(JObject config)
        {
            // Definition(null) with one argument is ambiguous between the string, JObject and
            // Stream overloads, so the argument must be typed.
            return new PlatformSessionDefinition(config);
        }

        /// <summary>
        /// Define and create a platform session from a seekable stream containing the session configuration, filtered to 'default' as the "sessionName"
        /// </summary>
        /// <param name="stream">A seekable stream containing the session configuration in JSON format</param>
        /// <param name="resourceName">The file name of the resource being read.</param>
        /// <returns>An IPlatformSession</returns>
        public static IPlatformSessionDefinition Definition(Stream stream, string resourceName = null)
        {
            return new PlatformSessionDefinition(stream, resourceName);
        }

        /// <summary>
        /// Define and create a platform session from a Data Platform Library configuration object and sessionName session
        /// </summary>
        /// <param name="sessionName">The specific configuration target from within the Library config for this platform session.  If null the full configuration will be used</param>
        /// <param name="config">An IDataPlatformLibraryConfig configuration object</param>
        /// <returns>An IPlatformSession</returns>
        internal static IPlatformSessionDefinition Definition(string sessionName, IDataLibraryConfig config)
        {
            // Internal overload for an already loaded library configuration. Inside the assembly
            // it adds a further candidate when the second argument is null.
            return new PlatformSessionDefinition(sessionName, config);
        }

    }

}
