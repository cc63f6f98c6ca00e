using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// Maps each wire stream ID to its open RDP stream. IDs are "1", "2", ... and never collide with
    /// the login IDs "1.5" and "2.5".
    /// </summary>
    internal class RDPStreamCache
    {
        internal IDictionary<string, RDPStreamNode> _openIds = new ConcurrentDictionary<string, RDPStreamNode>();
        private readonly object _lockObj = new object();
        private int _lastAssignedID;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Registers the request under a new stream ID and returns that ID.
        /// </summary>
        public string DefineStream(IRDPStreamParams request, IRDPStreamCallback streamCb)
        {
            lock (_lockObj)
            {
                var id = (++_lastAssignedID).ToString();
                _openIds[id] = new RDPStreamNode { Id = id, ClientCb = streamCb, RequestParams = request };
                return id;
            }
        }

        /// <summary>
        /// Removes the stream and returns its ID, or null when it is no longer open.
        /// </summary>
        public string RemoveStream(IRDPItemStream itemStream)
        {
            lock (_lockObj)
            {
                var node = _openIds.Values.FirstOrDefault(x => x.ClientCb.ItemStream == itemStream);
                if (node == null)
                {
                    return null;
                }
                _openIds.Remove(node.Id);
                return node.Id;
            }
        }

        /// <summary>
        /// Finds the stream a message belongs to by its "streamID". An Alarm closes the stream, so
        /// its node is removed. Messages for unknown IDs return null.
        /// </summary>
        public RDPStreamNode ProcessResponse(JObject msg)
        {
            var id = msg["streamID"]?.ToString();
            if (id == null || !_openIds.TryGetValue(id, out RDPStreamNode node))
            {
                logger.Debug($"Message for a stream not in cache. Ignoring: {msg}");
                return null;
            }

            if ((string)msg["type"] == "Alarm")
            {
                lock (_lockObj)
                {
                    _openIds.Remove(id);
                }
            }
            return node;
        }
    }
}
