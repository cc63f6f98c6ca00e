/*
 * A list of parsed headlines alongside a raw JSON token.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IHeadlinesData
	{
		IList<IHeadlineData> Headlines { get; }

		JToken Raw { get; }
	}
}
