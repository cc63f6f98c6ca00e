/*
 * Read-only view of a financial contracts definition: its raw JSON request and its closure object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IFinancialContractsDefinitionParams
	{
		[NativeRequestParams]
		JObject NativeRequestParams { get; }

		[ClosureParam]
		object Closure { get; }
	}
}
