/*
 * Read-only stream inputs: an optional service, the required dataset (the feed) and raw JSON
 * parameters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IMRNDefinitionParams
	{
		[OptionalParam("service")]
		string Service { get; }
		[RequiredParam("dataset")]
		string DataFeed { get; }

		[NativeRequestParams]
		JObject ExtendedParams { get; }
	}
}
