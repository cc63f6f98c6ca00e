/*
 * Builds a metadata request for one search view, sends it through a session, and wraps the result.
 * Each definition owns one nested Params object that holds the chosen view and a closure; the
 * constructors and View overloads leave exactly one of its three nullable view fields set. Every
 * GetData and GetDataAsync overload funnels into GetDataAsync(session, cb, token), which rejects a
 * null session and then calls GetDataInternalAsync. That method awaits Params.GetDataAsync, wraps
 * the endpoint response in a MetaDataResponse, and hands it to the optional callback. Params
 * chooses the endpoint from whichever view is set and appends the view name to the path.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;

using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.SearchService
{
    internal class MetaDataDefinition : IMetaDataDefinition
    {
        /// <summary>
        /// The single Params instance behind this definition: Properties returns it and the
        /// callback receives it, so later View or Closure calls change what those holders see.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();


        /// <summary>
        /// A fresh Params has all views null, so setting one here leaves exactly one view set
        /// without clearing the others.
        /// </summary>
        public MetaDataDefinition(Search.ExploreView view)
        {
            this.RequestParams.ExploreView = view;
        }


        public MetaDataDefinition(Search.View view)
        {
            this.RequestParams.View = view;
        }


        public MetaDataDefinition(Search.LightView view)
        {
            this.RequestParams.LightView = view;
        }


        /// <summary>
        /// Exposes the live Params through its interface rather than a snapshot.
        /// </summary>
        public IMetaDataDefinitionParams Properties
        {
            get { return this.RequestParams; }
        }


        /// <summary>
        /// The other two views must be cleared because Params.GetDataAsync tests ExploreView first
        /// and then LightView. For example, a definition built with ExploreView.Entities and then
        /// given View(Search.View.People) would still query Entities if ExploreView were left set.
        /// </summary>
        public IMetaDataDefinition View(Search.ExploreView view)
        {
            this.RequestParams.ExploreView = view;
            this.RequestParams.View = null;
            this.RequestParams.LightView = null;
            return this;
        }


        public IMetaDataDefinition View(Search.View view)
        {
            this.RequestParams.View = view;
            this.RequestParams.ExploreView = null;
            this.RequestParams.LightView = null;
            return this;
        }


        public IMetaDataDefinition View(Search.LightView view)
        {
            this.RequestParams.LightView = view;
            this.RequestParams.ExploreView = null;
            this.RequestParams.View = null;
            return this;
        }


        /// <summary>
        /// The closure is stored unchanged and passed to the endpoint definition on every request.
        /// </summary>
        public IMetaDataDefinition Closure(object closure)
        {
            this.RequestParams.Closure = closure;
            return this;
        }


        public IMetaDataResponse GetData(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Blocks on the async path; GetAwaiter().GetResult() rethrows the original exception
            // instead of wrapping it in an AggregateException.
            return this.GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }


        public IMetaDataResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }


        /// <summary>
        /// Callback overloads that take no session use Session.DefaultSession.
        /// </summary>
        public IMetaDataResponse GetData(Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }


        public IMetaDataResponse GetData(ISession session, Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }


        public Task<IMetaDataResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }


        public Task<IMetaDataResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.GetDataAsync(session, null, cancellationToken);
        }


        public Task<IMetaDataResponse> GetDataAsync(Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return this.GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }


        public Task<IMetaDataResponse> GetDataAsync(ISession session, Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // This method is not async, so a null session (including a null
            // Session.DefaultSession) throws here at the call rather than inside the returned
            // task.
            if (session == null)
            {
                throw new ArgumentNullException("session", "GetDataAsync invalid parameter.");
            }
            return this.GetDataInternalAsync(session, cb, cancellationToken);
        }


        public async Task<IMetaDataResponse> GetDataInternalAsync(ISession session, Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The continuation does not resume on the captured synchronization context.
            var response = new MetaDataResponse(await this.RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false));

            // The callback runs after the response is built and before it is returned, so any
            // exception it throws faults the returned task.
            cb?.Invoke(response, this.RequestParams, session);

            return response;
        }



        /// <summary>
        /// Request state for a metadata call. ToString formats it, and GetDataAsync turns it into
        /// an endpoint request.
        /// </summary>
        internal class Params : IDataAccessor, IMetaDataDefinitionParams
        {
            public Search.ExploreView? ExploreView { get; set; }


            public Search.View? View { get; set; }


            public Search.LightView? LightView { get; set; }


            public object Closure { get; set; }



            #region IRequest members


            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                string endpoint;
                string lastpath;

                // A pattern test on a nullable enum succeeds only when it has a value. The checks
                // run in the order ExploreView, LightView, View: ExploreView and View go to
                // "discovery.search" and LightView goes to "discovery.searchlight". For example,
                // View.People produces endpoint "discovery.search", path "metadata", and path
                // parameter "People".
                if (this.ExploreView is Search.ExploreView)
                {
                    endpoint = "discovery.search";
                    lastpath = this.ExploreView.ToString();
                }
                else if (this.LightView is Search.LightView)
                {
                    endpoint = "discovery.searchlight";
                    lastpath = this.LightView.ToString();
                }
                else
                {
                    endpoint = "discovery.search";
                    // The constructors and View overloads always leave one view set, so this
                    // branch runs when View holds the value.
                    lastpath = this.View.ToString();
                }

                // A new endpoint definition is created on each request and replaces the previous
                // one stored in the property.
                this.EndpointDefinition = EndpointRequest.Definition(session, endpoint, "metadata");

                this.EndpointDefinition.PathParameter(lastpath);
                this.EndpointDefinition.Closure(this.Closure);

                return this.EndpointDefinition.GetDataAsync(session, cancellationToken);
            }


            private IEndpointDefinition EndpointDefinition { get; set; }


            #endregion


            /// <summary>
            /// Produces a brace-delimited, one-field-per-line dump; unset nullable fields and a
            /// null closure appear as empty text after the label.
            /// </summary>
            public override string ToString()
            {
                var builder = new StringBuilder();

                builder.AppendLine("{");
                builder.AppendLine(string.Format("\tExploreView: {0}", this.ExploreView));
                builder.AppendLine(string.Format("\tView: {0}", this.View));
                builder.AppendLine(string.Format("\tLightView: {0}", this.LightView));
                builder.AppendLine(string.Format("\tClosure: {0}", this.Closure));
                builder.AppendLine("}");
                return builder.ToString();
            }


        }
    }
}
