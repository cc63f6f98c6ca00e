/*
 * Tracks open item streams, indexing each stream node both by its numeric ID and by its owning
 * item stream plus item name. DefineStream allocates IDs and registers one node per requested
 * item. ProcessResponse routes incoming messages by their "ID" field and updates the cache on
 * Closed or Duplicated states. RemoveStream closes nodes at a client's request and returns the IDs
 * that became fully closed. The two dictionaries must stay in step, so every public entry point
 * runs its compound updates under _lockObj. A duplicate stream moves secondary callbacks onto
 * another stream's node and records that stream in DuplicateStream, so a later removal can close
 * both.
 */
using MELTANO.Data.Core;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NLog;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MELTANO.Data.Delivery.Stream
{
    internal class OMMStreamCache
    {
        /// <summary>
        /// Maps each node's stream ID to its node; AssignNode adds here only after the _openStreams
        /// insert succeeds.
        /// </summary>
        internal IDictionary<int, OMMStreamNode> _openIds = new ConcurrentDictionary<int, OMMStreamNode>();
        /// <summary>
        /// Maps each client item stream to its nodes keyed by item name; RemoveStream and CloseNode
        /// drop a stream's entry once its item dictionary empties.
        /// </summary>
        internal IDictionary<IOMMItemStream, IDictionary<string, OMMStreamNode>> _openStreams = new ConcurrentDictionary<IOMMItemStream, IDictionary<string, OMMStreamNode>>();
        private readonly object _lockObj = new object();
        /// <summary>
        /// Starts at 1, so the first ID handed out is 2.
        /// </summary>
        private int _lastAssignedID = 1;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public int DefineStream(IOMMStreamParams request, IOMMStreamCallback streamCb)
        {
            lock (_lockObj)
            {
                // Stays null for a single-item request, in which case the item's own ID becomes
                // the returned request ID.
                int? reqId = null;

                // A multi-item request gets a separate shared ID: with the counter at 1 and two
                // items, the request gets 2, the items get 3 and 4, and 2 is returned.
                if (request.Items.Length > 1)
                {
                    reqId = GetNextAvailableID();
                }

                foreach (var item in request.Items.ToList())
                {
                    var nextId = GetNextAvailableID();
                    // For a single item the node's ID is adopted as the request ID, so a one-item
                    // request with the counter at 1 returns 2, which is also the node ID.
                    var id = reqId ?? (int)(reqId = nextId);
                    AssignNode(new OMMStreamNode { Item = item, ClientCb = new List<IOMMStreamCallback> { streamCb }, Id = nextId, RequestParams = request }, streamCb.ItemStream, reqId);
                }

                // An empty item list still registers a placeholder node whose Item is the ID text,
                // so the returned ID maps to a node.
                if (reqId == null)
                {
                    reqId = GetNextAvailableID();
                    AssignNode(new OMMStreamNode { Item = $"{reqId}", ClientCb = new List<IOMMStreamCallback> { streamCb }, Id = (int)reqId, RequestParams = request }, streamCb.ItemStream, reqId);
                }

                return (int)reqId;
            }
        }

        /// <summary>
        /// Called only while DefineStream holds _lockObj. 0 is never returned, so callers can treat
        /// 0 as "no ID"; once the counter wraps around to 0 it restarts at 2.
        /// </summary>
        private int GetNextAvailableID()
        {
            _lastAssignedID++;
            if (_lastAssignedID == 0)
            {
                _lastAssignedID = 2;
            }
            return _lastAssignedID;
        }

        private void AssignNode(OMMStreamNode node, IOMMItemStream client, int? requestId)
        {
            // A reused ID evicts the old node from _openIds and from each of its clients' item
            // maps before the new node goes in.
            if (_openIds.TryGetValue(node.Id, out OMMStreamNode foundNode))
            {
                logger.Warn($"Encountered existing stream ID: {node.Id}({node.Item} in cache for item: {foundNode.Item}.  Replacing.");
                _openIds.Remove(node.Id);
                foreach (IOMMStreamCallback clientCb in foundNode.ClientCb)
                {
                    if (_openStreams.TryGetValue(clientCb.ItemStream, out IDictionary<string, OMMStreamNode> streamNodes))
                        streamNodes.Remove(foundNode.Item);
                }
            }
            // Dictionary.Add throws when the stream already holds this item name; the failure is
            // logged and the node is left out of both maps.
            if (_openStreams.TryGetValue(client, out IDictionary<string, OMMStreamNode> openStreams))
            {
                try
                {
                    openStreams.Add(node.Item, node);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Failed to update OMMStream cache with item: {node.Item}. ID: {node.Id}");
                    return; // no need to modify _openIds since we didnt modify _openStream
                }
            }
            else
            {
                // Only the first node registered for a stream records the request ID on its
                // definition; ProcessMissingNode later matches on that value.
                client.Definition.ID = requestId;
                _openStreams.Add(client, new Dictionary<string, OMMStreamNode> { { node.Item, node } });
            }
            _openIds.Add(node.Id, node);
        }

        /// <summary>
        /// Takes _lockObj while it handles the message, so it does not interleave with DefineStream
        /// and RemoveStream; the concurrent dictionaries protect only single operations.
        /// </summary>
        public OMMStreamNode ProcessResponse(JObject msg, State itemState, string itemCode = null)
        {
            // this is the unique identifier for a given message - we DO NOT use the 'reqId' value
            if (msg["ID"] is JValue valueId)
            {
                var id = valueId.Value<int>();
                lock (_lockObj)
                {
                    // An unknown ID triggers cleanup only for a "notfound" item code, and null is
                    // returned either way.
                    if (!_openIds.TryGetValue(id, out OMMStreamNode nodeId))
                    {
                        ProcessMissingNode(id, itemCode, msg);
                        return null;
                    }

                    // Opened and Pending fall through and return the node with the cache
                    // unchanged.
                    switch (itemState)
                    {
                        case State.Closed:
                            RemoveStream(id, nodeId);
                            break;

                        case State.Duplicated:
                            nodeId = ReAssignStream(id, nodeId);
                            break;
                    }

                    return nodeId;
                }
            }
            else
            {
                logger.Fatal($"Internal error in incoming message.  Message does not contain an 'ID': {msg}");
            }
            return null;
        }

        private void ProcessMissingNode(int id, string itemCode, JObject msg)
        {
            // The comparison ignores case, and a null code returns immediately.
            if (itemCode?.ToLower() != "notfound")
                return;

            IOMMItemStream itemStream = null;
            foreach (var value in this._openStreams)
            {
                // The unknown ID is matched against the request ID stored on each stream's
                // definition, so a rejected multi-item request closes every node of that stream.
                if (value.Key.Definition.ID == id)
                {
                    itemStream = value.Key;
                    InvokeStatusCallback(msg, itemStream);
                    CleanOpenIds(value);
                    break;
                }
            }
            // The stream entry is removed after the loop exits rather than inside it.
            if (itemStream != null)
                this._openStreams.Remove(itemStream);
        }

        private void CleanOpenIds(KeyValuePair<IOMMItemStream, IDictionary<string, OMMStreamNode>> clientNode)
        {
            foreach (OMMStreamNode node in clientNode.Value.Select(x => x.Value))
            {
                // ToList snapshots the callbacks, so a callback that changes node.ClientCb does
                // not disturb this loop.
                foreach (IOMMStreamCallback streamCb in node.ClientCb.ToList())
                {
                    streamCb.StreamStateCb(node, Stream.State.Closed);
                }
                this._openIds.Remove(node.Id);
            }
        }

        private static void InvokeStatusCallback(JObject msg, IOMMItemStream stream)
        {
            if (stream is IOMMStreamCallback callback)
            {
                // Runs only when the stream is itself a callback with StatusCb set; the first
                // argument is always an empty string.
                callback.StatusCb?.Invoke(string.Empty, msg, stream);
            }
        }

        private void RemoveStream(int id, OMMStreamNode node)
        {
            _openIds.Remove(id);
            foreach (IOMMItemStream client in node.ClientCb.Select(x => x.ItemStream))
            {
                // Every client of the node unregisters the item, but its map entry is removed only
                // if it still points to this node, since another node may own that item name in
                // the same stream.
                if (_openStreams.TryGetValue(client, out IDictionary<string, OMMStreamNode> nodeItems) && nodeItems.TryGetValue(node.Item, out OMMStreamNode foundNode))
                {
                    client.UnRegisterItem(node.Item);
                    if (node == foundNode)
                    {
                        nodeItems.Remove(node.Item);
                        if (nodeItems.Count == 0)
                        {
                            _openStreams.Remove(client);
                        }
                    }
                }
            }
        }

        private OMMStreamNode ReAssignStream(int id, OMMStreamNode streamNode)
        {
            // The duplicated ID is dropped first, so the node is no longer reachable by ID whether
            // or not a replacement is found.
            _openIds.Remove(id);

            // The first callback is treated as the primary client and stays on this node; all
            // others move.
            var clientCb = streamNode.ClientCb.Count > 0 ? streamNode.ClientCb[0] : null;
            if (clientCb != null)
            {
                foreach (var client in _openStreams)
                {
                    // Looks for another client stream that already holds the same item with a node
                    // still registered by ID.
                    if (clientCb.ItemStream != client.Key && client.Value.TryGetValue(streamNode.Item, out OMMStreamNode node) && _openIds.ContainsKey(node.Id))
                    {
                        // add any non primary client to alt node
                        foreach (IOMMStreamCallback clientCallback in streamNode.ClientCb)
                        {
                            if (clientCallback == clientCb)
                                continue;
                            // DuplicateStream records where the callback now lives, so CloseNode
                            // can close the alternate node too.
                            clientCallback.DuplicateStream = client.Key;
                            node.ClientCb.Add(clientCallback);
                        }

                        streamNode.ClientCb.Clear();
                        streamNode.ClientCb.Add(clientCb);

                        logger.Info($"Duplicate streaming item {streamNode.Item} requested. Clients mapped to streaming ID: {id} have now been re-assigned to ID: {node.Id}");

                        // clear alt callback
                        clientCb.StatusCb = null;

                        return streamNode;
                    }
                }
            }
            // Reached when there is no primary callback or no other stream holds the item; apart
            // from losing its ID entry, the node is returned unchanged.
            logger.Error($"Internal error locating ID: {id} for duplicate requested item: [{streamNode.Item}]");
            if (clientCb == null)
            {
                logger.Error("Unable to find affected client - none available");
            }
            return streamNode;
        }


        /// <summary>
        /// Null or empty items closes everything the stream holds. The result lists the IDs whose
        /// nodes lost their last callback, and an unknown stream yields an empty list.
        /// </summary>
        public IEnumerable<int> RemoveStream(IOMMItemStream itemStream, params string[] items)
        {
            lock (_lockObj)
            {
                var ids = new List<int>();
                if (this._openStreams.TryGetValue(itemStream, out IDictionary<string, OMMStreamNode> stream))
                {
                    if (items == null || items.Length == 0)
                    {
                        ClearAllItems(itemStream, ids, stream);
                    }
                    else
                    {
                        ClearMatchingItems(itemStream, items, ids, stream);
                    }

                    // IDs leave _openIds here rather than inside CloseNode.
                    foreach (int id in ids)
                        this._openIds.Remove(id);
                }
                return ids;
            }
        }

        private void ClearAllItems(IOMMItemStream itemStream, List<int> ids, IDictionary<string, OMMStreamNode> itemCollection)
        {
            // ToList snapshots the entries because CloseNode removes from itemCollection while
            // this loop runs.
            foreach (var node in itemCollection.ToList())
            {
                // Each item is unregistered even when other callbacks keep its node open.
                itemStream.UnRegisterItem(node.Key);
                if (CloseNode(itemStream, node.Value, itemCollection, out int removedId))
                {
                    ids.Add(removedId);
                }
            }
        }

        private void ClearMatchingItems(IOMMItemStream itemStream, string[] items, List<int> ids, IDictionary<string, OMMStreamNode> itemCollection)
        {
            foreach (var item in items)
            {
                // Names the stream does not hold are skipped.
                if (itemCollection.TryGetValue(item, out OMMStreamNode node))
                {
                    itemStream.UnRegisterItem(item);
                    if (CloseNode(itemStream, node, itemCollection, out int removedId))
                    {
                        ids.Add(removedId);
                    }
                }
            }
        }

        private bool CloseNode(IOMMItemStream stream, OMMStreamNode node, IDictionary<string, OMMStreamNode> items, out int id)
        {
            // 0 means "nothing closed", which works because GetNextAvailableID never issues 0.
            id = 0;
            foreach (IOMMStreamCallback clientCb in node.ClientCb)
            {
                if (clientCb.ItemStream == stream)
                {
                    // If ReAssignStream moved this callback, the alternate node in the other
                    // stream is closed first with the same stream, since that node now holds this
                    // callback.
                    if (clientCb.DuplicateStream != null)
                    {
                        if (this._openStreams.TryGetValue(clientCb.DuplicateStream, out IDictionary<string, OMMStreamNode> stream2))
                        {
                            if (stream2.TryGetValue(node.Item, out OMMStreamNode altNode))
                            {
                                clientCb.DuplicateStream = null;
                                CloseNode(stream, altNode, stream2, out id);
                            }
                        }
                    }

                    node.ClientCb.Remove(clientCb);
                    if (node.ClientCb.Count == 0)
                    {
                        items.Remove(node.Item);
                        if (items.Count == 0)
                        {
                            // The entry removed is the one keyed by the node's own request stream.
                            this._openStreams.Remove(node.RequestParams.Stream);
                        }
                        // When the alternate node was emptied, its ID takes precedence: alternate
                        // node 7 and this node 3 both emptying yields 7.
                        if (id == 0)
                        {
                            id = node.Id;
                        }
                    }
                    // Only the first callback belonging to the stream is handled.
                    break;
                }
            }
            return id != 0;
        }

        public enum State
        {
            Opened,
            Pending,
            Closed,
            Duplicated
        }
    }
}
