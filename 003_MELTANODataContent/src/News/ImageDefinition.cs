/*
 * Builds and sends a request for one news image through chained setters that store an image id,
 * content type, rendition and closure in a nested Params object and return the same definition.
 * Every GetData and GetDataAsync overload ends in GetDataInternaAsync, and the overloads without a
 * session use Session.DefaultSession. Params.GetDataAsync turns the stored settings into an
 * endpoint request on the images path of data.news. The result is wrapped in an ImageResponse,
 * passed to the optional callback, then returned.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;
using System;
using System.Threading;
using System.Threading.Tasks;
using static MELTANO.Data.Content.News.Image;

namespace MELTANO.Data.Content.News
{
    class ImageDefinition : IImageDefinition
    {
        /// <summary>
        /// A single settings object shared by the setters, Properties and the callback argument.
        /// Properties returns this object rather than a copy, so edits made through any of them
        /// reach the next request.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();


        /// <summary>
        /// The id may be left null here because ImageId can set or replace it later; whatever value
        /// is stored when a request is made becomes the path parameter.
        /// </summary>
        public ImageDefinition(string imageId=null)
        {
            RequestParams.ImageId = imageId;
        }

        public IImageDefinitionParams Properties
        {
            get { return RequestParams; }
        }

        public IImageDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IImageDefinition ImageId(string imageId)
        {
            RequestParams.ImageId = imageId;
            return this;
        }

        /// <summary>
        /// Once ContentType has a value, each request sends an accept header derived from it;
        /// leaving it unset sends no accept header.
        /// </summary>
        public IImageDefinition ImageType(ImageType type)
        {
            RequestParams.ContentType = type;
            return this;
        }


        public IImageDefinition Rendition(string rendition)
        {
            RequestParams.Rendition = rendition;
            return this;
        }

        /// <summary>
        /// The synchronous overloads block on the matching async call with
        /// GetAwaiter().GetResult(), so an exception from the request or the callback is rethrown
        /// as is, not wrapped in an AggregateException.
        /// </summary>
        public IImageResponse GetData(CancellationToken cancellationToken=default)
        {
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IImageResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IImageResponse GetData(Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IImageResponse GetData(ISession session, Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IImageResponse> GetDataAsync(CancellationToken cancellationToken=default)
        {
            
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        public Task<IImageResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IImageResponse> GetDataAsync(Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        /// <summary>
        /// All async overloads funnel here. A null session is rejected before any request is built,
        /// including a null Session.DefaultSession passed in by the shorter overloads.
        /// </summary>
        public Task<IImageResponse> GetDataAsync(ISession session, Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {

            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");

            }
            return GetDataInternaAsync(session, cb, cancellationToken);
        }

        /// <summary>
        /// Awaits the endpoint call, wraps the raw response, then runs the callback with the
        /// response, the shared settings and the session. The callback runs before the task
        /// completes, so an exception it throws faults the returned task.
        /// </summary>
        public async Task<IImageResponse> GetDataInternaAsync(ISession session, Action<IImageResponse, IImageDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            var response = new ImageResponse(await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false));

            cb?.Invoke(response, RequestParams, session);

            return response;
        }

        internal class Params : MELTANO.Data.Content.Data.IDataAccessor, IImageDefinitionParams
        {
            public string ImageId { get; set; }
            public ImageType? ContentType { get; set; }
            public string Rendition { get; set; }
            public object Closure { get; set; }
           

            /// <summary>
            /// Builds a new endpoint definition on each call, replacing the stored one. It adds the
            /// id as a path parameter, then adds only the settings that are present: an accept
            /// header when ContentType has a value, a rendition query when Rendition is not null,
            /// and the closure.
            /// </summary>
            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                EndpointDefinition = EndpointRequest.Definition(session, "data.news", "images");

                EndpointDefinition.PathParameter(ImageId);
                
                if (ContentType.HasValue)
                {
                    EndpointDefinition.HeaderParameter("accept",(this.ContentType == Image.ImageType.IMAGE)? "image/*" : "application/json");
                }
                if (Rendition!=null)
                {
                    EndpointDefinition.QueryParameter("rendition", Rendition);
                }
                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            private Delivery.Request.IEndpointDefinition EndpointDefinition { get; set; }

            

            public override string ToString()
            {
                var builder = new System.Text.StringBuilder();
                builder.AppendLine("{");
                builder.AppendLine($"\tImage ID: {ImageId}");
                builder.AppendLine($"\tContent Type: {ContentType}");
                builder.AppendLine($"\tRendition: {Rendition}");
                builder.AppendLine($"\tClosure: {Closure}");
                builder.AppendLine("}");
                return builder.ToString();
            }

            
        }

    }
}
