using System;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// A stream over the RDP streaming protocol, created by <see cref="IRDPStreamDefinition.GetStream(ISession)"/>.
    /// Each callback receives the whole message and the stream.
    /// </summary>
    public interface IRDPItemStream : IStream
    {
        /// <summary>
        /// Called for each "Response" message (the full answer to the request).
        /// </summary>
        IRDPItemStream OnResponse(Action<JObject, IRDPItemStream> cb);

        /// <summary>
        /// Called for each "Update" message.
        /// </summary>
        IRDPItemStream OnUpdate(Action<JObject, IRDPItemStream> cb);

        /// <summary>
        /// Called for an "Alarm" message; the server closed the stream.
        /// </summary>
        IRDPItemStream OnAlarm(Action<JObject, IRDPItemStream> cb);
    }

    /// <summary>
    /// Fluent definition of an RDP stream, created by <see cref="RDPStream.Definition()"/>.
    /// </summary>
    public interface IRDPStreamDefinition
    {
        /// <summary>
        /// The instruments (or contracts) to stream.
        /// </summary>
        IRDPStreamDefinition Universe(JArray universe);

        IRDPStreamDefinition Fields(JArray fields);

        /// <summary>
        /// Properties merged into the request message.
        /// </summary>
        IRDPStreamDefinition ExtendedParams(JObject parameters);

        IRDPItemStream GetStream(ISession session);
    }
}
