/*
 * Read-only view of an analyze request: a required query and a closure.
 */
using Newtonsoft.Json;

namespace MELTANO.Data.Content.News
{
	public interface IAnalyzeDefinitionParams
	{
		[RequiredParam("query")]
		string Query { get; }

		[ClosureParam]
		object Closure { get; }
	}
}
