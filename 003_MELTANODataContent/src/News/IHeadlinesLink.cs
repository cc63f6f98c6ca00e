/*
 * An internal request keyed by a page cursor. Unlike the public definitions, it requires an
 * explicit session and returns an IEndpointResponse.
 */
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
	internal interface IHeadlinesLink
	{
		IHeadlinesLink Closure(object closure);

		Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		IHeadlinesLinkParams Properties { get; }
	}
}
