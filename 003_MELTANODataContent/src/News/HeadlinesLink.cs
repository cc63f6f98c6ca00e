/*
 * Requests a follow-up page of headlines using only the cursor from a previous page's "meta.next".
 * The URL comes from the session's configuration for the news headlines endpoint. The cursor and
 * closure are the only things added to it. HeadlinesDefinition creates these links through
 * Headlines.PageDefinition while paging.
 */
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
    internal class HeadlinesLink : IHeadlinesLink
    {
        internal class Params : IDataAccessor, IHeadlinesLinkParams
        {
            public string? PageCursor { get; set; }

            public object? Closure { get; set; }

            /// <summary>
            /// The query, sort and limit settings are not sent here; the request carries only the
            /// cursor.
            /// </summary>
            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                string url = session.ConfigDb.ApiUrl("data.news", "headlines");
                EndpointDefinition = EndpointRequest.Definition(url);

                EndpointDefinition.QueryParameter("cursor", PageCursor);
                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }
            private IEndpointDefinition EndpointDefinition { get; set; }

            public override string ToString()
            {
                StringBuilder str = new();
                str.AppendLine("{");
                str.AppendLine("\tCursor: " + PageCursor);
                str.AppendLine($"\tClosure: {Closure}");
                str.AppendLine("}");

                return str.ToString();
            }
        }

        private Params RequestParams { get; set; } = new();

        /// <summary>
        /// The cursor is stored as given, including null, and is sent unchanged as the "cursor"
        /// parameter.
        /// </summary>
        public HeadlinesLink(string? pageCursor)
        {
            RequestParams.PageCursor = pageCursor;
        }

        public IHeadlinesLinkParams Properties
        {
            get => RequestParams;
        }


        /// <summary>
        /// Returns this so that the closure can be set in a chain.
        /// </summary>
        public IHeadlinesLink Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return RequestParams.GetDataAsync(session, cancellationToken);
        }
    }
}
