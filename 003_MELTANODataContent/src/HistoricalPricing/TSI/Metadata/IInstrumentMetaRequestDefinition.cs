/*
 * Requests instrument metadata for a container through a session and returns the endpoint response
 * as a task.
 */
using System.Threading.Tasks;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Core;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal interface IInstrumentMetaRequestDefinition
	{
		Task<IEndpointResponse> GetDataAsync(ISession session, IHistoricalContainer container);
	}
}
