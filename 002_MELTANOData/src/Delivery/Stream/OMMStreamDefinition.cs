/*
 * Builds the request parameters for an item stream through chained setters. Each setter writes to
 * one shared Params object and returns the same definition. GetStream then hands those parameters,
 * with the default or a given session, to a new OMMItemStream.
 */
using MELTANO.Data.Core;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MELTANO.Data.Delivery.Stream
{
    internal class OMMStreamDefinition : IOMMStreamDefinition
    {
        internal Params RequestParams { get; } = new Params();

        public OMMStreamDefinition(params string[] item)
        {
            // The item names passed here become Name, which Name(...) can later replace.
            this.RequestParams.Name = item;
        }

        public IOMMStreamDefinitionParams Properties => this.RequestParams;

        public IOMMStreamDefinition Domain(string domain)
        {
            this.RequestParams.Domain = domain;
            return this;
        }

        public IOMMStreamDefinition ExtendedParams(JObject obj)
        {
            this.RequestParams.ExtendedParams = obj;
            return this;
        }

        public IOMMStreamDefinition Fields(params string[] fields)
        {
            this.RequestParams.Fields = fields;
            return this;
        }

        /// <summary>
        /// A null sequence stays null, which ToString shows as "&lt;All fields&gt;".
        /// </summary>
        public IOMMStreamDefinition Fields(IEnumerable<string> fields) => this.Fields(fields == null ? null : fields.ToArray());

        /// <summary>
        /// Each call creates a new stream and passes this definition's own Params object rather
        /// than a clone.
        /// </summary>
        public IOMMItemStream GetStream() => new OMMItemStream(Session.DefaultSession, this.RequestParams);

        public IOMMItemStream GetStream(ISession session) => new OMMItemStream(session, this.RequestParams);

        public IOMMStreamDefinition Name(params string[] itemNames)
        {
            this.RequestParams.Name = itemNames;
            return this;
        }

        /// <summary>
        /// A null sequence leaves Name null.
        /// </summary>
        public IOMMStreamDefinition Name(IEnumerable<string> itemNames) => this.Name(itemNames == null ? null : itemNames.ToArray());


        public IOMMStreamDefinition Service(string service)
        {
            this.RequestParams.Service = service;
            return this;
        }

        public IOMMStreamDefinition Streaming(bool streaming)
        {
            this.RequestParams.Streaming = streaming;
            return this;
        }

        public IOMMStreamDefinition Api(string api)
        {
            RequestParams.Api = api;
            return this;
        }

        public IOMMStreamDefinition Api(OMMStream.Api api)
        {
            // The enum's default value maps to "pricing"; every other value maps to
            // "custom-instruments".
            RequestParams.Api = api == default(OMMStream.Api) ? "pricing" : "custom-instruments";
            return this;
        }

        internal class Params : IOMMStreamDefinitionParams, ICloneable
        {
            /// <summary>
            /// Requests stream by default until Streaming(false) is called.
            /// </summary>
            public bool Streaming { get; set; } = true;
            public string[] Name { get; set; }
            public string[] Fields { get; set; }
            public string Service { get; set; }
            public string Domain { get; set; }

            public JObject ExtendedParams { get; set; }

            public string Api { get; set; }

            /// <summary>
            /// Explicit implementation, reachable only through an IOMMStreamDefinitionParams
            /// reference.
            /// </summary>
            int? IOMMStreamDefinitionParams.ID { get; set; }

            /// <summary>
            /// Arrays are copied and ExtendedParams is deep-cloned, so edits to a clone do not
            /// reach the original; the interface ID is not carried over, so it is null on the
            /// clone.
            /// </summary>
            public object Clone() => new Params()
            {
                Name = (this.Name?.Clone() as string[]),
                Fields = (this.Fields?.Clone() as string[]),
                Service = this.Service,
                Domain = this.Domain,
                Streaming = this.Streaming,
                Api = Api,
                ExtendedParams = this.ExtendedParams?.DeepClone() as JObject
            };

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("\tAPI Service: " + Api);
                sb.AppendLine("\tName: " + (Name is null ? null : string.Join(",", Name)));
                sb.AppendLine("\tFields: " + (Fields is null ? "<All fields>" : string.Join(",", Fields)));
                // A null Domain is shown as MarketPrice, while the stored value stays null.
                sb.AppendLine("\tDomain: " + (Domain is null ? "MarketPrice" : Domain));
                sb.AppendLine("\tService: " + Service);
                sb.AppendLine($"\tRequestIsStreaming: {Streaming}");
                sb.AppendLine($"\tExtendedParams: {ExtendedParams}");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }
    }
}
