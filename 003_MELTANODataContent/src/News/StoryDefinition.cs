using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Builder for a single-story request; setters return this so calls can be chained, and the
    /// request is only sent by one of the GetData overloads.
    /// </summary>
    internal class StoryDefinition : IStoryDefinition
    {
        /// <summary>
        /// Holds the story id and closure; it is also passed to callbacks as the definition's
        /// parameters, so later setter calls change what a callback sees.
        /// </summary>
        Params RequestParams { get; set; } = new Params();

        /// <summary>
        /// The story id may be left null here and set later through StoryId before data is
        /// requested.
        /// </summary>
        public StoryDefinition(string storyId = null)
        {
            RequestParams.StoryId = storyId;
        }

        /// <summary>
        /// Current definition response parameters.
        /// </summary>
        public IStoryDefinitionParams Properties => RequestParams;

        /// <summary>
        /// <inheritdoc cref="IStoryDefinitionParams.Closure" />
        /// </summary>
        /// <param name="closure"><inheritdoc cref="IStoryDefinitionParams.Closure" /></param>
        public IStoryDefinition Closure(object closure)
        {
            // The closure object is forwarded to the endpoint request unchanged when the data is
            // fetched.
            RequestParams.Closure = closure;
            return this;
        }

        /// <summary>
        /// <inheritdoc cref="IStoryDefinitionParams.StoryId"/>
        /// </summary>
        /// <param name="storyId"><inheritdoc cref="IStoryDefinitionParams.StoryId"/> </param>
        public IStoryDefinition StoryId(string storyId)
        {
            // Calling this again replaces the id; the next GetData call uses the latest value.
            RequestParams.StoryId = storyId;
            return this;
        }

        /// <summary>
        /// Provides access to the requested story data using the default session.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public IStoryResponse GetData(CancellationToken cancellationToken = default)
          => GetDataAsync(cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Provides access to the requested story data using specified session.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public IStoryResponse GetData(ISession session, CancellationToken cancellationToken = default)
            => GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Provides access to the requested story data using specified session with callback.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public IStoryResponse GetData(Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
            => GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Provides access to the requested story data using specified session with callback.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public IStoryResponse GetData(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
            => GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Asynchronously provides access to the requested story data using the default session.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public Task<IStoryResponse> GetDataAsync(CancellationToken cancellationToken = default)
          => GetDataAsync(Session.DefaultSession, null, cancellationToken);

        /// <summary>
        /// Asynchronously provides access to the requested story data using specified session.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public Task<IStoryResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            => GetDataAsync(session, null, cancellationToken);

        /// <summary>
        /// Asynchronously provides access to the requested story data using the default session with callback.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public Task<IStoryResponse> GetDataAsync(Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
            => GetDataAsync(Session.DefaultSession, cb, cancellationToken);

        /// <summary>
        /// Asynchronously provides access to the requested story data using specified session with callback.
        /// <para>
        /// <inheritdoc cref="StoryDefinition(string)">Please review the constructor parameters to get detailed information about required parameters.</inheritdoc>
        /// </para>
        /// </summary>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of a session issue.</exception>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <returns><inheritdoc cref="IStoryResponse" /></returns>
        public Task<IStoryResponse> GetDataAsync(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Reject a null session before any request is built, so the error reaches the caller
            // synchronously rather than inside the returned task.
            if (session == null)
                throw new ArgumentNullException(nameof(session), $"{nameof(GetDataAsync)} invalid parameter.");

            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        /// <summary>
        /// Sends the request, wraps the endpoint response and then runs the callback, so the
        /// callback always receives the same object that is returned.
        /// </summary>
        public async Task<IStoryResponse> GetDataInternalAsync(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) avoids resuming on the caller's context, which keeps the
            // blocking GetData wrappers from deadlocking on a single-threaded context.
            IEndpointResponse response = await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false);

            // The response is wrapped whether or not the call succeeded; Data is only filled on
            // success.
            var storyResponse = new StoryResponse(session, response);
            // The callback is optional and runs on the awaiting thread before the task completes,
            // so an exception it throws surfaces from GetData.
            cb?.Invoke(storyResponse, RequestParams, session);

            return storyResponse;
        }

        /// <summary>
        /// Request parameters for the stories endpoint of the data.news API.
        /// </summary>
        internal class Params : Data.IDataAccessor, IStoryDefinitionParams
        {
            public string StoryId { get; set; }
            public object Closure { get; set; }
            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                // A fresh endpoint definition is built on every call, so each request uses the
                // session passed in and the current id and closure.
                EndpointDefinition = EndpointRequest
                  .Definition(session, "data.news", "stories");

                // The story id is appended as a path segment after "stories".
                EndpointDefinition.PathParameter(StoryId);
                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }


            private IEndpointDefinition EndpointDefinition { get; set; }
            /// <summary>
            /// Debug text lists the story id and closure; a null closure prints as an empty value.
            /// </summary>
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("\tStory ID: " + StoryId);
                sb.AppendLine($"\tClosure: {Closure}");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }
    }
}
