/*
 * Holds the session and the cloud provider type for headline alerts.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Queue;

namespace MELTANO.Data.Content.News
{
	public interface IHeadlineAlertsDefinitionParams
	{
		ISession Session { get; }

		Queue.CloudType CloudProvider { get; }
	}
}
