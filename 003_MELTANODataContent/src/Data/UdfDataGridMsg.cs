using System.Collections.Generic;
using System.Linq;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;

using Newtonsoft.Json.Linq;

// Named through the HistoricalPricing namespace by FundamentalAndReference.
namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Parses a UDF data grid reply: {responses:[{headers:[[{displayName, field}]], data:[[...]],
    /// error:[{row, col, code, message}]}]}. Each response becomes one record block whose headers
    /// are {name: field or displayName, title: displayName}; the first column holds the
    /// instrument. The error items of all responses are Errors, as the reply gives them.
    /// </summary>
    internal class UdfDataGridMsg : IDataSetResponseMsg
    {
        public IEndpointResponse Response { get; }

        public IList<IDataSetMsg> Records { get; } = new List<IDataSetMsg>();

        public JToken Errors { get; }

        public UdfDataGridMsg(IEndpointResponse response)
        {
            Response = response;
            if (response.IsSuccess && response.Data?.Raw?["responses"] is JArray responses)
            {
                var errors = new JArray();
                foreach (var item in responses.OfType<JObject>())
                {
                    var headers = new JArray();
                    foreach (var header in (item.SelectToken("headers[0]") as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    {
                        var title = header["displayName"]?.ToString();
                        headers.Add(new JObject { { "name", header["field"]?.ToString() ?? title }, { "title", title } });
                    }
                    Records.Add(new DataSetMsg(headers, item["data"] as JArray, null));

                    foreach (var error in item["error"] as JArray ?? new JArray())
                    {
                        errors.Add(error);
                    }
                }
                Errors = errors.Count > 0 ? errors : null;
            }
        }
    }
}
