/*
 * An image response whose payload is the typed IImageData.
 */
using Newtonsoft.Json.Linq;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
	public interface IImageResponse : IResponse
	{
		IImageData Data
		{
			get;
		}
	}
}
