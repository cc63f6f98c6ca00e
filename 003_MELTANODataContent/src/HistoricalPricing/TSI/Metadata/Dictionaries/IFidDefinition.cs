/*
 * Loads field-id entries and enum entries asynchronously, handing the JObject data to the supplied
 * callback.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata.Dictionaries
{
	internal interface IFidDefinition
	{
		Task LoadFidEntriesAsync(System.Action<JObject> callback);
		Task LoadEnumEntriesAsync(System.Action<JObject> callback);
	}
}
