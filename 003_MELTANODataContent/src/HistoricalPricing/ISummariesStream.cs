using System;
using MELTANO.Data.Delivery.Stream;
using MELTANO.Data.Content.Data;
using Newtonsoft.Json.Linq;
using static MELTANO.Data.Content.HistoricalPricing.Summaries;

namespace MELTANO.Data.Content.HistoricalPricing
{
	/// <summary>
	/// Streaming by Summaries data listener interface. For implementing custom Streaming by Summaries data listener.
	/// </summary>
	public interface ISummariesStream : IStream, IDisposable
	{
		/// <summary>
		/// OnInsert callback delegate.
		/// </summary>
		ISummariesStream OnInsert(Action<IDataSet, ISummariesStream> cb);

		/// <summary>
		/// OnUpdate callback delegate.
		/// </summary>
		ISummariesStream OnUpdate(Action<IDataSet, ISummariesStream> cb);

		/// <summary>
		/// OnStatus callback delegate.
		/// </summary>
		ISummariesStream OnStatus(Action<JObject, ISummariesStream> cb);

		/// <summary>
		/// OnError callback delegate.
		/// </summary>
		ISummariesStream OnError(Action<String, ISummariesStream> cb);


		/// <summary>
		/// Blend real-time data in historical pricing snapshot
		/// </summary>
		/// <param name="blendRealtimeInSnapshot">Default False. Blend real-time data in historical pricing snapshot</param>
		ISummariesStream BlendRealtimeInSnapshot(bool blendRealtimeInSnapshot);

		/// <summary>
		/// Last received message sequence number.
		/// </summary>
		int LastMsgSeqNum { get; }

		/// <summary>
		/// Streaming summary interval.
		/// </summary>
		Interval Interval { get; }

		/// <summary>
		/// Streaming by Summaries data definition.
		/// </summary>
		public ISummariesDefinitionParams Definition { get; }

		/// <summary>
		/// Streaming instrument metadata.
		/// </summary>
		public JObject InstrumentMetadata { get; }
	}

}
