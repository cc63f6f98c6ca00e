/*
 * Image content as raw bytes alongside its raw JSON token.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
	public interface IImageData
	{
		byte[] Image { get; }

		JToken Raw { get; }
	}
}
