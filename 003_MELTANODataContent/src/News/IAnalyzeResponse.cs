/*
 * An analyze response whose payload is exposed as a single JObject.
 */
using Newtonsoft.Json.Linq;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
	public interface IAnalyzeResponse : IResponse
	{
		JObject Data
		{
			get;
		}
	}
}
