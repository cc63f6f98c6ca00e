using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Pricing definition parameters.
    /// </summary>
    public interface IPricingDefinitionParams
    {
        /// <summary>
        /// Instrument universe.
        /// </summary>
        string[] Universe { get; }

        /// <summary>
        /// List of field required to retrieve given instrument.
        /// </summary>
        string[] View { get; }

        /// <summary>
        /// Service name.
        /// </summary>
        string Service { get; }

        /// <summary>
        /// Parameter passed with key and object themselve. Since a key can be associated with various info, that's why the it uses a JSON object.
        /// </summary>
        JObject ExtendedParams { get; }

        /// <summary>
        /// Closure.
        /// </summary>
        object Closure { get; }
    }
}
