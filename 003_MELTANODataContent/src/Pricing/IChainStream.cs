using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Chains stream.
    /// </summary>
    public interface IChainStream : IStream, IDisposable
    {
        /// <summary>
        /// User callback called after adding constituent.
        /// </summary>
        /// <param name="addCb">Add constituent callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Chain stream.</returns>
        IChainStream OnAdd(Action<int, string, IChainStream> addCb);

        /// <summary>
        /// User callback called after removing constituent.
        /// </summary>
        /// <param name="removeCb">Remove constituent callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Chain stream.</returns>
        IChainStream OnRemove(Action<int, string, IChainStream> removeCb);

        /// <summary>
        /// User callback called after updating constituents.
        /// </summary>
        /// <param name="updateCb">Update constituents callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Chain stream.</returns>
        IChainStream OnUpdate(Action<int, string, string, IChainStream> updateCb);

        /// <summary>
        /// User callback called after completing constituents update. Called when all constituents are updated.
        /// </summary>
        /// <param name="callback">On stream update complete callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Chain stream.</returns>
        IChainStream OnUpdateComplete(Action<IChainStream> callback);

        /// <summary>
        /// User callback called after receiving and parsing a refresh. Called when the chain is refreshed.
        /// </summary>
        /// <param name="callback">On stream refresh complete callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Chain stream.</returns>
        IChainStream OnRefreshComplete(Action<IChainStream> callback);

        /// <summary>
        /// Callback called for stream status messages: Refresh, Update, Complete.
        /// </summary>
        /// <param name="statusCb">Status callback.</param>
        /// <returns>Chain stream.</returns>
        IChainStream OnStatus(Action<string, JObject, IChainStream> statusCb);

        /// <summary>
        /// Callback called after an error description.
        /// </summary>
        /// <seealso cref="JsonError"/>
        /// <param name="errorCb">On error callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Chain stream.</returns>
        IChainStream OnError(Action<string, JObject, IChainStream> errorCb);

        /// <summary>
        /// Let streaming when the stream is opened.
        /// </summary>
        /// <param name="streaming">If set to true then let streaming open.</param>
        /// <returns>Chain stream.</returns>
        IChainStream Streaming(bool streaming);

        /// <summary>
        /// Chain constituents.
        /// </summary>
        IList<string> Constituents { get; }

        /// <summary>
        /// Chain display name.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Chains definition parameters.
        /// </summary>
        IChainsDefinitionParams Definition { get; }
    }
}
