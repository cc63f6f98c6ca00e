using System;
using MELTANO.Data.Delivery.Stream;
using MELTANO.Data.Content.Data;
using Newtonsoft.Json.Linq;


namespace MELTANO.Data.Content.HistoricalPricing
{
	/// <summary>
	/// Streaming by Events data listener interface. For implementing custom Streaming by Events data listener.
	/// </summary>
	public interface IEventsStream : IStream, IDisposable
	{
		/// <summary>
		/// OnInsert callback delegate.
		/// </summary>
		IEventsStream OnInsert(Action<IDataSet, IEventsStream> cb);

		/// <summary>
		/// OnUpdate callback delegate.
		/// </summary>
		IEventsStream OnUpdate(Action<IDataSet, IEventsStream> cb);

		/// <summary>
		/// OnStatus callback delegate.
		/// </summary>
		IEventsStream OnStatus(Action<JObject, IEventsStream> cb);

		/// <summary>
		/// OnError callback delegate.
		/// </summary>
		IEventsStream OnError(Action<String, IEventsStream> cb);

		/// <summary>
		/// Last received message sequence number.
		/// </summary>
		int LastMsgSeqNum { get; }

		/// <summary>
		/// Streaming instrument metadata.
		/// </summary>
		public JObject InstrumentMetadata { get; }

		/// <summary>
		/// Streaming by Events data definition.
		/// </summary>
		public IEventsDefinitionParams Definition { get; }
	}

}
