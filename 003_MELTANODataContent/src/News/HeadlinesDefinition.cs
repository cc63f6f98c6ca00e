/*
 * Builds a news headlines request through chained setters and fetches it page by page. Every
 * GetData and GetDataAsync overload ends in GetDataInternalAsync. That method sizes the first page
 * from Count, sends it through Params, then follows the "meta.next" cursor with HeadlinesLink
 * requests until the cursor runs out, the requested count is reached or a page fails. Each page is
 * trimmed so the running total never exceeds Count. The callback is then given that single page.
 * Every collected response is combined into one HeadlinesResponse at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;
using NLog;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    internal class HeadlinesDefinition : IHeadlinesDefinition
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Upper bound for the "limit" sent on the first request; GetPageSize never asks for more
        /// than this.
        /// </summary>
        private const int MaxHeadlinePageSize = 100;

        /// <summary>
        /// Holds the request settings and also issues the first request. The same instance is
        /// handed to callbacks as IHeadlinesDefinitionParams.
        /// </summary>
        internal class Params : IDataAccessor, IHeadlinesDefinitionParams
        {
            /// <summary>
            /// Search query, which may include scope specifiers.
            /// </summary>
            public string? Query { get; set; }

            /// <summary>
            /// Possible values: <see cref="Headlines.SortOrder.newToOld"/>, <see cref="Headlines.SortOrder.oldToNew"/>
            /// Default value: <see cref="Headlines.SortOrder.newToOld"/>
            /// </summary>
            public Headlines.SortOrder? Sort { get; set; }

            /// <summary>
            /// Number of items to be returned from the server by paging.
            /// Default 100.
            /// </summary>
            public uint Count { get; set; } = 100;

            /// <summary>
            /// Set by GetDataInternalAsync from Count before each fetch and sent as "limit". When
            /// null, no limit parameter is sent.
            /// </summary>
            public uint? PageSize { get; set; }

            public object? Closure { get; set; }

            /// <summary>
            /// A new endpoint definition is built on every call, and only non-null settings are
            /// added. Count itself is never sent; the server only sees PageSize as "limit".
            /// </summary>
            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                EndpointDefinition = EndpointRequest.Definition(session, "data.news", "headlines");

                if (Query != null)
                {
                    EndpointDefinition.QueryParameter("query", Query);
                }

                if (PageSize != null)
                {
                    EndpointDefinition.QueryParameter("limit", PageSize.ToString()!);
                }

                if (Sort != null)
                {
                    // The enum name is sent as is, so newToOld goes out as "newToOld".
                    EndpointDefinition.QueryParameter("sort", Sort.ToString()!);
                }

                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }
            /// <summary>
            /// Replaced on every GetDataAsync call, so it only describes the most recent request.
            /// </summary>
            private IEndpointDefinition EndpointDefinition { get; set; }

            /// <summary>
            /// Summary for display. A null Query or Sort prints a placeholder, and PageSize is left
            /// out.
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new();
                str.AppendLine("{");
                str.AppendLine("\tQuery: " + (Query ?? "<All headlines>"));
                str.AppendLine($"\tCount: {Count}");
                if (!Sort.HasValue)
                {
                    str.AppendLine($"\tSort: <Server default>");
                }
                else
                {
                    str.AppendLine($"\tSort: {Sort}");
                }
                str.AppendLine($"\tClosure: {Closure ?? "<None>"}");
                str.AppendLine("}");

                return str.ToString();
            }
        }

        /// <summary>
        /// One Params instance lives as long as this definition, so every setter call changes all
        /// later fetches made with it.
        /// </summary>
        private Params RequestParams { get; set; } = new();

        public IHeadlinesDefinitionParams Properties
        {
            get => RequestParams;
        }

        /// <summary>
        /// Each setter stores its value and returns this so that calls can be chained.
        /// </summary>
        public IHeadlinesDefinition Closure(Object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IHeadlinesDefinition Count(uint count)
        {
            RequestParams.Count = count;
            return this;
        }

        public IHeadlinesDefinition Query(string query)
        {
            RequestParams.Query = query;
            return this;
        }

        public IHeadlinesDefinition Sort(Headlines.SortOrder sort)
        {
            RequestParams.Sort = sort;
            return this;
        }

        /// <summary>
        /// The synchronous overloads block on the async path. GetAwaiter().GetResult() rethrows the
        /// original exception rather than an AggregateException.
        /// </summary>
        public IHeadlinesResponse GetData(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IHeadlinesResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Overloads that take no session use Session.DefaultSession.
        /// </summary>
        public IHeadlinesResponse GetData(Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IHeadlinesResponse GetData(ISession session, Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IHeadlinesResponse> GetDataAsync(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        public Task<IHeadlinesResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IHeadlinesResponse> GetDataAsync(Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        /// <summary>
        /// The null check sits in this non-async method so the exception is thrown at the call
        /// itself. Inside the async method it would only surface when the returned task is awaited.
        /// </summary>
        public Task<IHeadlinesResponse> GetDataAsync(ISession session, Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), $"{nameof(GetDataAsync)} invalid parameter.");
            }

            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        /// <summary>
        /// Example with Count 250: the page size is 100 and the first two pages bring the total to
        /// 200. The third page takes it to 300, TruncateRawData cuts it back to 250, and
        /// IsProcessingCompleted then ends the loop.
        /// </summary>
        public async Task<IHeadlinesResponse> GetDataInternalAsync(ISession session, Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            /* Check the value - if its 0 then use the maximum on each request.  If its high then we need to get this data in chunks since each get can only get the maximum size
             * of 100 headlines at a time.
             */

            uint totalHeadlines = 0;
            RequestParams.PageSize = GetPageSize();

            List<IEndpointResponse> responses = new();
            // The first response is kept even when it failed, so the returned HeadlinesResponse
            // reports that failure.
            IEndpointResponse response = await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false);
            responses.Add(response);

            bool isProcessingCompleted = false;

            while (!isProcessingCompleted)
            {
                if (response.IsSuccess)
                {
                    // When the payload has no "data" array, processing stops with a warning and
                    // the pages collected so far are returned.
                    if (response.Data!.Raw["data"] is JArray headlines)
                    {
                        totalHeadlines += (uint)headlines.Count;
                        // Trimming runs before the callback, so the callback only sees headlines
                        // that fall within Count.
                        totalHeadlines = TruncateRawData(totalHeadlines, response);
                        InvokeCallbacks(session, cb, response, headlines);

                        string? nextPage = response.Data.Raw.SelectToken("meta.next")?.ToString();
                        isProcessingCompleted = IsProcessingCompleted(totalHeadlines, nextPage);

                        if (!isProcessingCompleted)
                        {
                            // A failed next page ends the loop. GetNextPageAsync has already
                            // replaced the collected list with that failure alone.
                            response = await GetNextPageAsync(session, responses, nextPage, cancellationToken).ConfigureAwait(false);
                            isProcessingCompleted = !response.IsSuccess;
                        }
                        else 
                        {
                            LogPageAndHeadlineCount(totalHeadlines, nextPage);
                        }
                    }
                    else
                    {
                        isProcessingCompleted = true;
                        logger.Warn("News Headline processing failed.  Expecting a array 'data' element.");
                    }
                }
                else 
                {                    
                    isProcessingCompleted = true;
                }
            }

            return new HeadlinesResponse(responses);
        }

        /// <summary>
        /// With Count 0 there is no cap, so paging continues for as long as the server returns a
        /// "meta.next" cursor.
        /// </summary>
        private bool IsProcessingCompleted(uint totalHeadlines, string? nextPage)
        {
            return nextPage == null || 
                    (RequestParams.Count != 0 && totalHeadlines >= RequestParams.Count);
        }

        /// <summary>
        /// The callback gets a HeadlinesResponse built from this one page, not from the running
        /// total, and is skipped for empty pages.
        /// </summary>
        private void InvokeCallbacks(ISession session, Action<IHeadlinesResponse, IHeadlinesDefinitionParams, ISession>? cb, IEndpointResponse response, JArray headlines)
        {
            if (cb != null && headlines.Count > 0)
            {
                HeadlinesResponse chunk = new(response);
                cb(chunk, RequestParams, session);
            }
        }

        /// <summary>
        /// Count 0 maps to 100, Count 30 to 30, and Count 500 to 100; the remainder comes through
        /// later cursor pages.
        /// </summary>
        private uint? GetPageSize()
        {
            return RequestParams.Count == 0 ? MaxHeadlinePageSize : Math.Min(RequestParams.Count, MaxHeadlinePageSize);
        }

        /// <summary>
        /// Logs only at Debug level and shows just the first five characters of the cursor.
        /// </summary>
        private void LogPageAndHeadlineCount(uint totalHeadlines, string? nextPage)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"News Headline retrieval completed.  Next page cursor: {(nextPage == null ? "<null>" : nextPage.Substring(0, 5) + "...")}.  Count specified: {RequestParams.Count}.  Headlines received: {totalHeadlines}");
            }
        }

        /// <summary>
        /// A successful page is appended. A failed page clears every earlier response and leaves
        /// only itself, so the final result reports the failure.
        /// </summary>
        private static async Task<IEndpointResponse> GetNextPageAsync(ISession session, List<IEndpointResponse> responses, string? nextPage, CancellationToken cancellationToken)
        {
            IEndpointResponse response = await Headlines.PageDefinition(nextPage!).GetDataAsync(session, cancellationToken).ConfigureAwait(false);

            if (response.IsSuccess)
            {
                responses.Add(response);
            }
            else
            {
                responses.Clear();
                responses.Add(response);
            }

            return response;
        }

        /// <summary>
        /// Example with Count 250 and a running total of 300: the last 50 items are removed in
        /// place from this response's "data" array, and 250 is returned. With Count 0, nothing is
        /// trimmed.
        /// </summary>
        private uint TruncateRawData(uint totalHeadlines, IEndpointResponse response)
        {
            /* The server returns pages of headlines broken up into a page size of 100 and a parameter called 'Count' determines how many pages of data will be returned.
             * If we receive an extra headline we need to remove it and correct the total count value. 
             */
            if (RequestParams.Count != 0 && totalHeadlines > RequestParams.Count)
            {
                if (response.Data!.Raw["data"] is JArray headlines)
                {
                    do
                    {
                        headlines.RemoveAt(headlines.Count - 1);

                        if (totalHeadlines > 0)
                        {
                            totalHeadlines--;
                        }
                    }
                    while (totalHeadlines > RequestParams.Count);
                }
            }

            return totalHeadlines;
        }
    }
}
