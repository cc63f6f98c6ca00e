/*
 * Configuration contracts for the library. IDataLibraryConfig holds a user and an internal JSON
 * configuration and builds an IConfigDb for a named session. That IConfigDb answers API, delivery,
 * content and session lookups, with optional defaults, and builds URLs.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Core
{
    internal interface IConfigDb
    {
        JObject SessionConfigDb { get; }
        string? BaseUrl { get; set; }

        string ApiUrl(string api, string endpoint);

        JToken? ApiParam(string param);
        string? ApiParam(string param, string defaultVal);
        int ApiParam(string param, int defaultVal);
        bool ApiParam(string param, bool defaultVal);
        JToken? DeliveryParam(string param);
        JToken? ContentParam(string param);
        JToken? SessionParam(string param);
        bool SessionParam(string param, bool defaultVal);
        string? SessionParam(string param, string? defaultVal);
        int SessionParam(string param, int defaultVal);
        string SessionUrl(string api, string endpoint);
    }

    internal interface IDataLibraryConfig
    {
        void LoadUserConfig();
        IConfigDb GetConfig(JObject namedConfig, string session);
        /// <summary>
        /// Session.DefineSession reads sessions.default here first, falls back to InternalConfigDb,
        /// and throws if both lack it.
        /// </summary>
        JObject? UserConfigDb { get; }
        JObject? InternalConfigDb { get; }
    }
}
