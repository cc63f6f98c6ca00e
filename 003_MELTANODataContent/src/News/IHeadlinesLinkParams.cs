/*
 * Internal inputs for a page request: the required page cursor and a closure.
 */
using Newtonsoft.Json;

namespace MELTANO.Data.Content.News
{
	internal interface IHeadlinesLinkParams
	{
		[RequiredParam("page")]
		string PageCursor { get; }

		[ClosureParam]
		object Closure { get; }
	}
}
