/*
 * Requests global metadata through a session and returns the endpoint response asynchronously.
 */
using System.Threading.Tasks;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface IGlobalMetaRequestDefinition
	{
		Task<IEndpointResponse> GetDataAsync(ISession session);
	}
}
