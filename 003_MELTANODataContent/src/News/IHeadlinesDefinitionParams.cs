/*
 * Read-only headlines request inputs: a required query, an optional count, sort and page size, and
 * a closure.
 */
using Newtonsoft.Json;

namespace MELTANO.Data.Content.News
{
	public interface IHeadlinesDefinitionParams
	{
		[RequiredParam("query")]
		string Query { get; }

		[OptionalParam("count")]
		uint Count { get; }

		[OptionalParam("sort")]
		Headlines.SortOrder? Sort { get; }

		[OptionalParam("pageSize")]
		uint? PageSize { get; }

		[ClosureParam]
		object Closure { get; }
	}
}
