/*
 * A named online report whose reports are held as a raw JSON array.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IOnlineReport
	{
		string Name
		{
			get;
		}

		JArray Reports
		{
			get;
		}
	}
}
