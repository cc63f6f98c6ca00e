/*
 * Collects query parameters as a map from each key to its list of values through a chainable
 * method. QueueManager.GetQueueAsync sends each value as its own query parameter, and ToString
 * renders the map for error messages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MELTANO.Data.Delivery.Queue
{
    internal class ParamsDefinition : Queue.IParamsDefinition
    {
        public IDictionary<string, List<string>> Query { get; } = new Dictionary<string, List<string>>();

        public Queue.IParamsDefinition QueryParameters(string key, string value)
        {
            // Null or empty keys and values are dropped silently. A repeated key keeps every value
            // in order, so adding a=1 and then a=2 gives a=1,2 in ToString.
            if (key?.Length > 0 && value?.Length > 0)
            {
                if (Query.ContainsKey(key))
                {
                    Query[key].Add(value);
                }
                else
                {
                    Query[key] = new List<string>(){value};
                }
            }

            return this;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            var result = Query.Select(x => x.Key + "=" + string.Join(",", x.Value));
            builder.AppendLine("{");
            builder.AppendLine("\tEndpoint URL: " + string.Join(";", result));
            builder.AppendLine("}");
            return builder.ToString();
        }
    }
}
