/*
 * Reads a successful reply's JSON object into a single record block and collects its per-cell
 * message codes into Errors. For any other reply, Records stays empty and Errors stays null.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// Parses a platform data set reply: {universe, headers, data, messages}. Per-cell message
    /// codes other than -1 become Errors items {row, col, code, message}, with row and col
    /// counted in the reply's data array.
    /// </summary>
    internal class DataSetResponseMsg : IDataSetResponseMsg
    {
        public IEndpointResponse Response { get; }

        public IList<IDataSetMsg> Records { get; } = new List<IDataSetMsg>();

        public JToken Errors { get; }

        public DataSetResponseMsg(IEndpointResponse response)
        {
            Response = response;
            if (response.IsSuccess && response.Data?.Raw is JObject raw)
            {
                Records.Add(new DataSetMsg(raw["headers"] as JArray, raw["data"] as JArray, raw["universe"] as JArray));
                Errors = ExtractErrors(raw["messages"] as JObject);
            }
        }

        private static JArray ExtractErrors(JObject messages)
        {
            if (messages?["codes"] is not JArray codes)
                return null;

            // Descriptions are keyed by code text. When a code repeats, the first description is
            // kept, and an entry without a code is keyed by the empty string.
            var descriptions = (messages["descriptions"] as JArray)?.OfType<JObject>()
                .GroupBy(d => d["code"]?.ToString())
                .ToDictionary(g => g.Key ?? "", g => g.First()["description"]?.ToString());

            var errors = new JArray();
            // Example: codes [[-1, 7], [-1, -1]] give one error {row 0, col 1, code 7}, carrying
            // the description listed for 7, or a null message when there is none.
            for (int row = 0; row < codes.Count; row++)
            {
                var rowCodes = codes[row] as JArray;
                for (int col = 0; col < (rowCodes?.Count ?? 0); col++)
                {
                    var code = rowCodes[col];
                    // Codes that are not integers, such as null, are skipped.
                    if (code.Type == JTokenType.Integer && (int)code != -1)
                    {
                        string message = null;
                        descriptions?.TryGetValue(code.ToString(), out message);
                        errors.Add(new JObject { { "row", row }, { "col", col }, { "code", code }, { "message", message } });
                    }
                }
            }
            // Null rather than an empty array when no cell has an error.
            return errors.Count > 0 ? errors : null;
        }
    }
}
