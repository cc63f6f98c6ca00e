/*
 * Holds the outcome of one endpoint call, filled in by the session; ToString renders a multi-line
 * block for trace logging.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Request
{
	internal class EndpointResponse : IEndpointResponse
	{
		public IEndpointData Data { get; set; }

		public JObject HttpStatus { get; set; }

		public JToken HttpHeaders { get; set; }

		public JToken HttpContentHeader { get; set; }

		public bool IsSuccess { get; set; }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("{");
			sb.AppendLine($"\tIsSuccess: {IsSuccess}");
			sb.AppendLine($"\tHttpStatus: {HttpStatus}");
			sb.AppendLine($"\tHttpHeaders: {HttpHeaders}");
			sb.AppendLine($"\tHttpContentHeader: {HttpContentHeader}");
			// Data may be null, in which case the line shows no payload.
			sb.AppendLine($"\tData: {Data?.Raw}");
			sb.AppendLine("}");

			return sb.ToString();
		}
	}
}
