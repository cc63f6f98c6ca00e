using System;
using System.Collections.Generic;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// Fluent definition of an OMM item stream, created by <see cref="OMMStream.Definition()"/>.
    /// </summary>
    public interface IOMMStreamDefinition
    {
        IOMMStreamDefinitionParams Properties { get; }

        IOMMStreamDefinition Name(params string[] itemNames);

        IOMMStreamDefinition Name(IEnumerable<string> itemNames);

        IOMMStreamDefinition Fields(params string[] fields);

        IOMMStreamDefinition Fields(IEnumerable<string> fields);

        IOMMStreamDefinition Service(string service);

        IOMMStreamDefinition Domain(string domain);

        /// <summary>
        /// Properties merged into each item request message.
        /// </summary>
        IOMMStreamDefinition ExtendedParams(JObject obj);

        IOMMStreamDefinition Streaming(bool streaming);

        /// <summary>
        /// Name of the streaming API (configuration "apis.streaming.&lt;api&gt;") to open the stream on.
        /// </summary>
        IOMMStreamDefinition Api(string api);

        IOMMStreamDefinition Api(OMMStream.Api api);

        /// <summary>
        /// Creates the stream on the default session.
        /// </summary>
        IOMMItemStream GetStream();

        IOMMItemStream GetStream(ISession session);
    }

    /// <summary>
    /// The values collected by an <see cref="IOMMStreamDefinition"/>.
    /// </summary>
    public interface IOMMStreamDefinitionParams : ICloneable
    {
        string[] Name { get; }
        string[] Fields { get; }
        string Service { get; }
        string Domain { get; }
        JObject ExtendedParams { get; }
        bool Streaming { get; }
        string Api { get; }

        /// <summary>
        /// Stream ID of the request that opened the items.
        /// </summary>
        internal int? ID { get; set; }
    }
}
