/*
 * Holds an endpoint response body as a JSON token together with its content type. QueueManager
 * reads subscription details from Raw, and ToString prints both fields.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Request
{
    internal class EndpointData : IEndpointData
    {
        public JToken Raw { get; set; }
        public string ContentType { get; set; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("{");
            builder.AppendLine("\tContent Type: " + ContentType);
            builder.AppendLine($"\tRaw: {Raw}");
            builder.AppendLine("}");

            return builder.ToString();
        }
    }
}
