/*
 * Gathers the universe, field list and extended parameters of a stream request into one Params
 * object, and creates an item stream for a session from a deep copy of it.
 */
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// Fluent builder: each setter overwrites its value and returns this. GetStream gives the stream
    /// a copy, so later changes to the definition do not reach streams already created.
    /// </summary>
    internal class RDPStreamDefinition : IRDPStreamDefinition
    {
        /// <summary>
        /// The setters mutate this single instance in place, and GetStream passes out clones of it.
        /// </summary>
        internal Params RequestParams { get; } = new Params();

        /// <summary>
        /// The array is stored by reference, so changes the caller makes to it before GetStream
        /// still show in the stream.
        /// </summary>
        public IRDPStreamDefinition Universe(JArray universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        public IRDPStreamDefinition Fields(JArray fields)
        {
            RequestParams.Fields = fields;
            return this;
        }

        public IRDPStreamDefinition ExtendedParams(JObject parameters)
        {
            RequestParams.ExtendedParams = parameters;
            return this;
        }

        public IRDPItemStream GetStream(ISession session) => new RDPItemStream(session, RequestParams.Clone() as Params);

        internal class Params : ICloneable
        {
            public JArray Universe { get; set; }
            public JArray Fields { get; set; }
            public JObject ExtendedParams { get; set; }

            /// <summary>
            /// Each token is copied with DeepClone, so nested objects are not shared, and unset
            /// values stay null.
            /// </summary>
            public object Clone() => new Params()
            {
                Universe = Universe?.DeepClone() as JArray,
                Fields = Fields?.DeepClone() as JArray,
                ExtendedParams = ExtendedParams?.DeepClone() as JObject
            };

            /// <summary>
            /// Renders the three values as JSON text on separate tab-indented lines between braces;
            /// an unset value prints as nothing after its label.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine($"\tUniverse: {Universe}");
                sb.AppendLine($"\tFields: {Fields}");
                sb.AppendLine($"\tExtendedParams: {ExtendedParams}");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }
    }
}
