/*
 * Lets an asset definition turn itself into a JSON token through Serialize.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IFinancialAssetType
	{
		JToken Serialize();
	}
}
