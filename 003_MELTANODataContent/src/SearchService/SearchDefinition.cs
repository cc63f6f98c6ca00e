/*
 * Fluent builder for search requests. Each setter stores a value in the nested Params and returns
 * the same definition, and the View overloads keep exactly one view set. All GetData and
 * GetDataAsync overloads funnel into GetDataAsync(session, cb, token), which rejects a null
 * session. GetDataInternalAsync then sends the request through Params.GetDataAsync and wraps the
 * result in a SearchResponse together with the live Params and the session. Params builds a POST
 * whose body carries the view name plus only the options that were set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;

using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.SearchService
{
    internal class SearchDefinition : ISearchDefinition
    {
        /// <summary>
        /// Shared with callers through Properties and the callback, so later setter calls change
        /// what they observe.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();


        public SearchDefinition(Search.ExploreView view)
        {
            this.RequestParams.ExploreView = view;
        }


        public SearchDefinition(Search.View view)
        {
            this.RequestParams.View = view;
        }


        public SearchDefinition(Search.LightView view)
        {
            this.RequestParams.LightView = view;
        }


        public ISearchDefinitionParams Properties
        {
            get { return this.RequestParams; }
        }


        /// <summary>
        /// Clearing the other views matters because Params.GetDataAsync tests ExploreView first,
        /// then LightView, and uses View only when both are null.
        /// </summary>
        public ISearchDefinition View(Search.ExploreView view)
        {
            this.RequestParams.ExploreView = view;
            this.RequestParams.View = null;
            this.RequestParams.LightView = null;
            return this;
        }


        public ISearchDefinition View(Search.View view)
        {
            this.RequestParams.View = view;
            this.RequestParams.ExploreView = null;
            this.RequestParams.LightView = null;
            return this;
        }


        public ISearchDefinition View(Search.LightView view)
        {
            this.RequestParams.LightView = view;
            this.RequestParams.View = null;
            this.RequestParams.ExploreView = null;
            return this;
        }


        /// <summary>
        /// Each string setter overwrites the previous value. Passing null removes that field from
        /// the request body, since Params sends only non-null options.
        /// </summary>
        public ISearchDefinition Boost(string boost)
        {
            this.RequestParams.Boost = boost;
            return this;
        }


        public ISearchDefinition Closure(object closure)
        {
            this.RequestParams.Closure = closure;
            return this;
        }


        public ISearchDefinition Features(string features)
        {
            this.RequestParams.Features = features;
            return this;
        }


        public ISearchDefinition Filter(string filter)
        {
            this.RequestParams.Filter = filter;
            return this;
        }


        public ISearchDefinition GroupBy(string group)
        {
            this.RequestParams.GroupBy = group;
            return this;
        }


        /// <summary>
        /// Stored as uint and sent as int. In an unchecked context, a value above int.MaxValue
        /// wraps: 3000000000 is sent as -1294967296. The same applies to Top and Skip.
        /// </summary>
        public ISearchDefinition GroupCount(uint count)
        {
            this.RequestParams.GroupCount = count;
            return this;
        }


        public ISearchDefinition Navigators(string navigators)
        {
            this.RequestParams.Navigators = navigators;
            return this;
        }


        public ISearchDefinition OrderBy(string order)
        {
            this.RequestParams.OrderBy = order;
            return this;
        }


        public ISearchDefinition Query(string query)
        {
            this.RequestParams.Query = query;
            return this;
        }


        /// <summary>
        /// Besides going into the request body, Select is read from Properties when the response
        /// table predeclares its columns.
        /// </summary>
        public ISearchDefinition Select(string select)
        {
            this.RequestParams.Select = select;
            return this;
        }


        public ISearchDefinition Skip(uint skip)
        {
            this.RequestParams.Skip = skip;
            return this;
        }


        public ISearchDefinition Top(uint top)
        {
            this.RequestParams.Top = top;
            return this;
        }


        /// <summary>
        /// Blocks on the async path; GetAwaiter().GetResult() rethrows the original exception
        /// instead of an AggregateException.
        /// </summary>
        public ISearchResponse GetData(CancellationToken cancellationToken = default)
        {
            return this.GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }


        public ISearchResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return this.GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }


        public ISearchResponse GetData(Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Overloads without a session argument use Session.DefaultSession.
            return this.GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }


        public ISearchResponse GetData(ISession session, Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return this.GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }


        public Task<ISearchResponse> GetDataAsync(CancellationToken cancellationToken = default)
        {
            return this.GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }


        public Task<ISearchResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return this.GetDataAsync(session, null, cancellationToken);
        }


        public Task<ISearchResponse> GetDataAsync(Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return this.GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }


        public Task<ISearchResponse> GetDataAsync(ISession session, Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Thrown synchronously at the call, because this method is not async.
            if (session == null)
            {
                throw new ArgumentNullException("session", "GetDataAsync invalid parameter.");
            }
            return this.GetDataInternalAsync(session, cb, cancellationToken);
        }


        public async Task<ISearchResponse> GetDataInternalAsync(ISession session, Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // The response gets the live Params rather than a copy, along with the session used
            // for the request.
            var response = new SearchResponse(await this.RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false), this.Properties, session);

            // The callback runs before the response is returned; an exception from it faults the
            // returned task.
            cb?.Invoke(response, this.RequestParams, session);

            return response;
        }




        /// <summary>
        /// Request state for a search. GetDataAsync turns it into a POST body, and ToString dumps
        /// it.
        /// </summary>
        internal class Params : IDataAccessor, ISearchDefinitionParams
        {
            public Search.ExploreView? ExploreView { get; set; }


            public Search.View? View { get; set; }


            public Search.LightView? LightView { get; set; }


            public string Query { get; set; }


            public string Filter { get; set; }


            public string Select { get; set; }


            public string Boost { get; set; }


            public string OrderBy { get; set; }


            public string GroupBy { get; set; }


            public uint? GroupCount { get; set; }


            public uint? Top { get; set; }


            public uint? Skip { get; set; }


            public string Navigators { get; set; }


            public string Features { get; set; }


            public object Closure { get; set; }



            #region IRequest members


            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                string endpoint;
                string lastpath;
                string view;

                // Example: Search.Definition(Search.View.People).Query("x").Top(5) takes the last
                // branch and posts to "discovery.search" at "root" with body fields View "People",
                // Query "x" and Top 5.
                if (this.ExploreView is Search.ExploreView)
                {
                    endpoint = "discovery.search";
                    lastpath = "explore";
                    view = ExploreView.ToString();
                }
                else if (this.LightView is Search.LightView)
                {
                    endpoint = "discovery.searchlight";
                    lastpath = "root";
                    view = LightView.ToString();
                }
                else
                {
                    endpoint = "discovery.search";
                    lastpath = "root";
                    view = View.ToString();
                }

                // A new endpoint definition is built on every request and replaces the one stored
                // earlier.
                this.EndpointDefinition = EndpointRequest.Definition(session, endpoint, lastpath).Method(EndpointRequest.Method.POST);

                // The view name is always sent; each option below is added only when it has a
                // value.
                this.EndpointDefinition.BodyParameter("View", view);

                if (this.Query != null)
                {
                    this.EndpointDefinition.BodyParameter("Query", this.Query);
                }

                if (this.Filter != null)
                {
                    this.EndpointDefinition.BodyParameter("Filter", this.Filter);
                }

                if (this.OrderBy != null)
                {
                    this.EndpointDefinition.BodyParameter("OrderBy", this.OrderBy);
                }

                if (this.Boost != null)
                {
                    this.EndpointDefinition.BodyParameter("Boost", this.Boost);
                }

                if (this.Select != null)
                {
                    this.EndpointDefinition.BodyParameter("Select", this.Select);
                }

                if (this.Top != null)
                {
                    this.EndpointDefinition.BodyParameter("Top", (int)this.Top.Value);
                }

                if (this.Skip != null)
                {
                    this.EndpointDefinition.BodyParameter("Skip", (int)this.Skip.Value);
                }

                if (this.GroupBy != null)
                {
                    this.EndpointDefinition.BodyParameter("GroupBy", this.GroupBy);
                }

                if (this.GroupCount != null)
                {
                    this.EndpointDefinition.BodyParameter("GroupCount", (int)this.GroupCount.Value);
                }

                if (this.Navigators != null)
                {
                    this.EndpointDefinition.BodyParameter("Navigators", this.Navigators);
                }

                if (this.Features != null)
                {
                    this.EndpointDefinition.BodyParameter("Features", this.Features);
                }

                // The closure is forwarded even when null.
                this.EndpointDefinition.Closure(this.Closure);

                return this.EndpointDefinition.GetDataAsync(session, cancellationToken);
            }


            private IEndpointDefinition EndpointDefinition { get; set; }


            #endregion


            /// <summary>
            /// Produces a brace-delimited dump with one labelled line per field; unset fields show
            /// as empty text.
            /// </summary>
            public override string ToString()
            {
                var builder = new StringBuilder();

                builder.AppendLine("{");
                builder.AppendLine(string.Format("\tExploreView: {0}", this.ExploreView));
                builder.AppendLine(string.Format("\tView: {0}", this.View));
                builder.AppendLine(string.Format("\tLightView: {0}", this.LightView));
                builder.AppendLine("\tQuery: " + this.Query);
                builder.AppendLine("\tFilter: " + this.Filter);
                builder.AppendLine("\tSelect: " + this.Select);
                builder.AppendLine("\tBoost: " + this.Boost);
                builder.AppendLine("\tOrderBy: " + this.OrderBy);
                builder.AppendLine("\tGroupBy: " + this.GroupBy);
                builder.AppendLine(string.Format("\tGroupCount: {0}", this.GroupCount));
                builder.AppendLine(string.Format("\tTop: {0}", this.Top));
                builder.AppendLine(string.Format("\tSkip: {0}", this.Skip));
                builder.AppendLine("\tNavigators: " + this.Navigators);
                builder.AppendLine("\tFeatures: " + this.Features);
                builder.AppendLine(string.Format("\tClosure: {0}", this.Closure));
                builder.AppendLine("}");
                return builder.ToString();
            }


        }

    }
}
