using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Pricing stream.
    /// </summary>
    public interface IPricingStream : IStream, IDisposable, IEnumerable<KeyValuePair<string, IPriceData>>
    {
        /// <summary>
        /// Callback called after refreshing instrument.
        /// </summary>
        /// <param name="cb">Refresh callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Pricing stream.</returns>
        IPricingStream OnRefresh(Action<string, JObject, IPricingStream> cb);

        /// <summary>
        /// Callback called after instrument update.
        /// </summary>
        /// <param name="cb">Update callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Pricing stream.</returns>
        IPricingStream OnUpdate(Action<string, JObject, IPricingStream> cb);

        /// <summary>
        /// Callback called for stream status messages: Refresh, Update, Complete.
        /// </summary>
        /// <param name="statusCb">Status callback.</param>
        /// <returns>Pricing stream.</returns>
        IPricingStream OnStatus(Action<string, JObject, IPricingStream> statusCb);

        /// <summary>
        /// Callback called after the stream is completed.
        /// </summary>
        /// <param name="cb">Refresh callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Pricing stream.</returns>
        IPricingStream OnComplete(Action<IPricingStream> cb);

        /// <summary>
        /// Callback called after an error description.
        /// </summary>
        /// <seealso cref="JsonError"/>
        /// <param name="errorCb">Error callback. <see cref="StreamEvent{TSubscriber,TPayload,TResponsePayload,TMessage}.UserCallback"/>.</param>
        /// <returns>Pricing stream.</returns>
        IPricingStream OnError(Action<string, JObject, IPricingStream> errorCb);

        /// <summary>
        /// Let streaming when the stream is opened.
        /// </summary>
        /// <param name="streaming">If set to true then let streaming open.</param>
        /// <returns>Pricing stream.</returns>
        IPricingStream Streaming(bool streaming);

        /// <summary>
        /// Gets instrument from cache.
        /// </summary>
        /// <param name="item">Item name.</param>
        /// <returns>Data object.</returns>
        IPriceData this[string item] { get; }

        /// <summary>
        /// Gets all instruments from cache.
        /// </summary>
        /// <param name="items">Items names. If array is empty returns all items.</param>
        /// <returns>Dictionary where key is item name.</returns>
        IDictionary<string, IPriceData> GetCacheSnapshot(params string[] items);

        /// <summary>
        /// Gets all instruments from cache.
        /// </summary>
        /// <param name="items">Items names. If array is empty returns all items.</param>
        /// <param name="fields">Fields names. This allow to filter only specified fields [optional].</param>
        /// <returns>Dictionary where key is item name.</returns>
        IDictionary<string, IPriceData> GetCacheSnapshot(IEnumerable<string> items, IEnumerable<string> fields = null);

        /// <summary>
        /// Adds items to existing and operative stream. To work properly stream has to be opened.
        /// </summary>
        /// <param name="items">Items names.</param>
        void AddItems(params string[] items);

        /// <summary>
        /// Adds items to existing and operative stream. To work properly stream has to be opened.
        /// </summary>
        /// <param name="items">Items names.</param>
        void AddItems(IEnumerable<string> items);

        /// <summary>
        /// Adds items to existing and operative stream. To work properly stream has to be opened.
        /// </summary>
        /// <param name="items">Items names.</param>
        /// <param name="fields">Fields names.</param>
        void AddItems(IEnumerable<string> items, IEnumerable<string> fields);

        /// <summary>
        /// Adds items to existing and operative stream. To work properly stream has to be opened.
        /// </summary>
        /// <param name="items">Items names.</param>
        Task AddItemsAsync(params string[] items);

        /// <summary>
        /// Adds items to existing and operative stream. To work properly stream has to be opened.
        /// </summary>
        /// <param name="items">Items names.</param>
        /// <param name="fields">Fields names.</param>
        Task AddItemsAsync(IEnumerable<string> items, IEnumerable<string> fields);

        /// <summary>
        /// Removes items from stream.
        /// </summary>
        /// <param name="items">Items names.</param>
        void RemoveItems(params string[] items);

        /// <summary>
        /// Removes items from stream.
        /// </summary>
        /// <param name="items">Items names.</param>
        void RemoveItems(IEnumerable<string> items);

        /// <summary>
        /// Gets number of instruments in cache for this stream.
        /// </summary>
        /// <returns>Number of instruments.</returns>
        int Count();

        /// <summary>
        /// Checks if item exists in cache.
        /// </summary>
        bool ItemExists(string item);

        /// <summary>
        /// Pricing definition parameters.
        /// </summary>
        IPricingDefinitionParams Definition { get; }
    }
}
