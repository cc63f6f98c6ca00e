/*
 * Builds a request for instrument metadata from the historical pricing API and sends it through
 * the given session, passing the container's instrument as the only query parameter.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;

internal class InstrumentMetaRequestDefinition : IInstrumentMetaRequestDefinition
{
    private readonly string _api = "data.historical-pricing";
    private readonly string _endpoint = "instrument-metadata";
    private readonly string _instrumentParameterName = "ric";

    public Task<IEndpointResponse> GetDataAsync(ISession session, IHistoricalContainer container)
    {
        // The same session builds the definition and runs the request.
        IEndpointDefinition builder = EndpointRequest.Definition(session, _api, _endpoint);
        builder.QueryParameter(_instrumentParameterName, container.Instrument);

        return builder.GetDataAsync(session);
    }
}
