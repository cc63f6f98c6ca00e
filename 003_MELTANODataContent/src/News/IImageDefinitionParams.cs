/*
 * Read-only image request inputs: a required id, an optional content type and rendition, and a
 * closure.
 */
using Newtonsoft.Json;

namespace MELTANO.Data.Content.News
{
	public interface IImageDefinitionParams
	{
		[RequiredParam("id")]
		string ImageId { get; }

		[OptionalParam("maxsize", true)]
		Image.ImageType? ContentType { get; }

		[OptionalParam("rendition")]
		string Rendition { get; }

		[ClosureParam]
		object Closure { get; }
	}
}
