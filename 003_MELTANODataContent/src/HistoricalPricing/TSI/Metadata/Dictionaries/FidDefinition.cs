/*
 * Loads the field and enum dictionaries by opening an OMM item stream in the Dictionary domain for
 * each. Each refresh message's JSON goes to the caller's callback, while status and error messages
 * are only logged. The returned task is the stream's open task, and a new stream is built on every
 * call.
 */
using MELTANO.Data.Delivery.Stream;

using Newtonsoft.Json.Linq;
using NLog;

using System;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata.Dictionaries
{
	internal class FidDefinition : IFidDefinition
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly MELTANO.Data.Core.ISession _session;

		/// <summary>
		/// The dictionary streams go on the given session, or the default session when none is given.
		/// </summary>
		public FidDefinition(MELTANO.Data.Core.ISession session = null)
		{
			// A null session is kept and only resolved to Session.DefaultSession when a stream is
			// built, so the default session is read at each load rather than at construction.
			_session = session;
		}

        public Task LoadFidEntriesAsync(Action<JObject> callback)
        {
			// The stream is not stored, so calling this twice opens two separate streams and the
			// callback can run once per refresh on each.
			var stream = GetStream("RWFFld", "Dictionary", (msg) => {
				callback(msg);
			});

			return stream.OpenAsync();
		}

        public Task LoadEnumEntriesAsync(Action<JObject> callback)
        {
			var stream = GetStream("RWFEnum", "Dictionary", (msg) => {
				callback(msg);
			});

			return stream.OpenAsync();
		}

        private IOMMItemStream GetStream(string definition, string domain, Action<JObject> responseParseAction)
        {
			// Streaming is turned off. Status and error messages never reach the callback, so the
			// caller sees a failure only in the log or through the open task.
			var stream = OMMStream
				.Definition(new[] { definition })
				.Domain(domain)
				.ExtendedParams(GetDataVerbosityFilter())
				.GetStream(_session ?? MELTANO.Data.Core.Session.DefaultSession)
				.Streaming(false)
				.OnRefresh((item, msg, s) => responseParseAction.Invoke(msg))
				.OnStatus((item, msg, s) => logger.Error($"Failed to load data dictionary: {msg}") )
				.OnError((item, msg, s) => logger.Error($"Failed to load data dictionary: {msg}"));

			return stream;
        }

        /// <summary>
        /// Produces {"Key":{"Filter":3}}, which is merged into the request through ExtendedParams.
        /// </summary>
        private static JObject GetDataVerbosityFilter()
        {
            return new JObject
            {
                ["Key"] = new JObject { ["Filter"] = 3 }
            };
        }
    }
}
