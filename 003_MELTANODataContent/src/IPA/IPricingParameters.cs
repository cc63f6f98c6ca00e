/*
 * Lets a pricing parameter object turn itself into a JSON token through Serialize.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IPricingParameters
	{
		JToken Serialize();
	}
}
