/*
 * Declares a news image request. ImageId, ImageType, Rendition and Closure set its inputs and can
 * be chained. GetData or GetDataAsync then returns an IImageResponse, with an optional session and
 * callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json;

namespace MELTANO.Data.Content.News
{
	public interface IImageDefinition
	{
		/// <summary>
		/// The params view marks the image id as required, while the type and rendition are
		/// optional there.
		/// </summary>
		IImageDefinition ImageId(string imageId);
		IImageDefinition ImageType(Image.ImageType type);
		IImageDefinition Rendition(string rendition);

		IImageResponse GetData(CancellationToken cancellationToken = default(CancellationToken));

		IImageResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// The callback overloads pass the response, the params view and a session.
		/// </summary>
		IImageResponse GetData(Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IImageResponse GetData(ISession session, Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IImageResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken));

		Task<IImageResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		Task<IImageResponse> GetDataAsync(Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IImageResponse> GetDataAsync(ISession session, Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Closure accepts any object and returns the definition, so it chains like the setters
		/// above.
		/// </summary>
		IImageDefinition Closure(object closure);

		IImageDefinitionParams Properties
		{
			get;
		}
	}
}
