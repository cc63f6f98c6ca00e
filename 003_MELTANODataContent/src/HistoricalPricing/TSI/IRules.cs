/*
 * Loads an instrument's metadata asynchronously for a historical container, using the given
 * session and summary interval, and returns it as IInstrumentMeta.
 */
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;


namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface IRules
	{
		Task<IInstrumentMeta> LoadMetadataAsync(IHistoricalContainer container, ISession session, Summaries.Interval interval);
	}

}
