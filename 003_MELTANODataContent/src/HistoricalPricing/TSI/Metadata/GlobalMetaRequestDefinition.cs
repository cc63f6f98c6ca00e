/*
 * Fetches the global metadata by building an endpoint request from fixed API and endpoint names
 * and sending it with the given session.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using System.Threading.Tasks;
using static MELTANO.Data.Delivery.Request.EndpointRequest;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal class GlobalMetaRequestDefinition : IGlobalMetaRequestDefinition
	{
		private readonly string _api = "data.historical-pricing";
		private readonly string _endpoint = "global-metadata";

		public Task<IEndpointResponse> GetDataAsync(ISession session) => Definition(session, _api, _endpoint).GetDataAsync(session);
	}
}
