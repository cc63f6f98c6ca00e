/*
 * A headlines response whose payload is the typed IHeadlinesData.
 */
using Newtonsoft.Json.Linq;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
	public interface IHeadlinesResponse : IResponse
	{
		IHeadlinesData Data
		{
			get;
		}
	}
}
