using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Plugins.Core.Interfaces.Fields
{
    /// <summary>
    /// A mapping of a value to a field
    /// </summary>
    public interface IFieldMapper
    {
        /// <summary>
        /// The field name
        /// </summary>
        string Field { get; }

        /// <summary>
        /// Retrieves a value from the supplied image
        /// </summary>
        /// <param name="image">Input data where the value will be retrieved from</param>
        /// <returns>The mapped value</returns>
        object? Value(JToken image);
    }
}
