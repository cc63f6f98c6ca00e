/*
 * Declares a chainable stream definition for machine-readable news. The feed, service and raw JSON
 * are set first, and GetStream then opens an IMRNStream.
 */
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IMRNDefinition
	{
		IMRNDefinition NewsDatafeed(MachineReadableNews.Datafeed dataFeed);
		IMRNDefinition NewsDatafeed(string dataFeed);
		IMRNDefinition Service(string service);
		IMRNDefinition ExtendedParams(JObject extendedParams);

		IMRNStream GetStream();

		IMRNStream GetStream(ISession session);

		IMRNDefinitionParams Properties
		{
			get;
		}
	}
}
