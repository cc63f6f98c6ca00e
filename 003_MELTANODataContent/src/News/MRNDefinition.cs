/*
 * Collects the settings for a machine-readable news subscription (datafeed, service and extended
 * parameters) through chained setters and hands them to a new MRNStream. GetStream passes the same
 * Params instance rather than a copy. Setter calls made on the definition afterwards are therefore
 * still seen by the stream when it first builds its underlying subscription.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using static MELTANO.Data.Content.News.MachineReadableNews;

namespace MELTANO.Data.Content.News
{
    class MRNDefinition : IMRNDefinition
    {
        private Params RequestParams { get; } = new Params();

        public IMRNDefinitionParams Properties
        {
            get { return RequestParams; }
        }

        public IMRNDefinition ExtendedParams(JObject extendedParams)
        {
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        public IMRNDefinition NewsDatafeed(Datafeed dataFeed)
        {
            // Stores the enum member's name, so Datafeed.MRN_NA_DOC becomes the string MRN_NA_DOC,
            // which is used as the stream item.
            RequestParams.DataFeed = dataFeed.ToString();
            return this;
        }

        public IMRNDefinition NewsDatafeed(string dataFeed)
        {
            RequestParams.DataFeed = dataFeed;
            return this;
        }

        public IMRNDefinition Service(string service)
        {
            RequestParams.Service = service;
            return this;
        }

        public IMRNStream GetStream()
        {
            return new MRNStream(Core.Session.DefaultSession,RequestParams);
        }

        public IMRNStream GetStream(ISession session)
        {
            // Unlike the parameterless overload, this one checks the session before creating the
            // stream.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetStream invalid parameter.");

            }

            return new MRNStream(session, RequestParams);
        }

        internal class Params : IMRNDefinitionParams
        {
            public string Service { get; set; }
            public JObject ExtendedParams { get; set; }

            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.AppendLine("{");
                builder.AppendLine($"\tDataFeed: {this.DataFeed}");
                builder.AppendLine($"\tService: {this.Service ?? "<Default service defined within server>"}");
                builder.AppendLine($"\tExtendedParams: {ExtendedParams}");
                builder.AppendLine("}");
                return builder.ToString();
            }

            /// <summary>
            /// Defaults to the story feed name, so a definition with no NewsDatafeed call
            /// subscribes to MRN_STORY.
            /// </summary>
            public string DataFeed { get; set; } = Datafeed.MRN_STORY.ToString();
        }
    }
}
