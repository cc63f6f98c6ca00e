using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Price data.
    /// </summary>
    public interface IPriceData
    {
        /// <summary>
        /// Item name.
        /// </summary>
        string ItemName { get; }

        /// <summary>
        /// Gets field value. If fields doesn't exists returns null.
        /// </summary>
        /// <param name="fieldName">Field name</param>
        /// <returns>Data token.</returns>
        JToken this[string fieldName] { get; }

        /// <summary>
        /// Gets fields value.
        /// </summary>
        /// <param name="fields">Fields values. If array is empty returns all fields.</param>
        /// <returns>Data token.</returns>
        JToken Fields(params string[] fields);

        /// <summary>
        /// Gets fields value. If array is empty returns all fields.
        /// </summary>
        /// <param name="fields">Fields values. If array is empty returns all fields.</param>
        /// <returns>Data token.</returns>
        JToken Fields(IEnumerable<string> fields);

        /// <summary>
        /// Gets all fields value.
        /// </summary>
        /// <returns>Data token.</returns>
        JToken Fields();

        /// <summary>
        /// Item status.
        /// </summary>
        JObject Status { get; }

        /// <summary>
        /// Informs if item has response with last know successful state. If error is from streaming response last know state will be returned.
        /// </summary>
        bool IsSuccess { get; }

        /// <summary>
        /// Informs if item is in last known open market state.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Raw data response.
        /// </summary>
        JToken Raw { get; }
    }
}
