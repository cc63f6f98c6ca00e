/*
 * Read-only view of a volatility surface definition: the raw JSON request and the closure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IVolatilitySurfaceDefinitionParams
	{
		[NativeRequestParams]
		JObject NativeRequestParams { get; }

		[ClosureParam]
		object Closure { get; }
	}
}
