using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Content.Data;
using static MELTANO.Data.Content.HistoricalPricing.Events;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;
using MELTANO.Data.Content.Warning;

namespace MELTANO.Data.Content.HistoricalPricing
{
	/// <summary>
	/// Defines the set of parameters that describe how the request will be submitted.
	/// </summary>
	public interface IEventsDefinition : IDataSetDefinition
	{
		/// <summary>
		/// Sets the RIC code for the instrument you require
		/// Required.
		/// </summary>
		/// <param name="universe">RIC code for the instrument. Only one RIC can be requested per <see cref="IEventsDefinition"/>.</param>
		/// <returns><see cref="IEventsDefinition"/>.</returns>
		IEventsDefinition Universe(params String[] universe);

		/// <summary>
		/// Sets the RIC code for the instrument you require
		/// Required.
		/// </summary>
		/// <param name="universe">RIC code for the instrument. Only one RIC can be requested per <see cref="IEventsDefinition"/>.</param>
		/// <returns><see cref="IEventsDefinition"/>.</returns>
		IEventsDefinition Universe(IEnumerable<String> universe);


		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="IEventsDefinition"/>.</returns>
		IEventsDefinition Fields(params String[] fields);

		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="IEventsDefinition"/>.</returns>
		IEventsDefinition Fields(IEnumerable<String> fields);


		/// <summary>
		/// Sets the categories of tick history you wish to request. Each <see cref="EventType"/> is a separate category.
		/// When multiple event types are specified, events are merged in chronological order.
		/// </summary>
		/// <param name="eventTypes"> Categories of tick history you wish to request.
		/// If eventTypes is not specified, event type Trade is used. When this parameter is specified and the related Fields is not or is empty, error thrown.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition EventTypes(params EventType[] eventTypes);

		/// <summary>
		/// Sets the categories of tick history you wish to request. Each <see cref="EventType"/> is a separate category.
		/// When multiple event types are specified, events are merged in chronological order.
		/// </summary>
		/// <param name="eventTypes"> Categories of tick history you wish to request.
		/// If eventTypes is not specified, event type Trade is used. When this parameter is specified and the related Fields is not or is empty, error thrown.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition EventTypes(IEnumerable<EventType> eventTypes);


		/// <summary>
		/// Sets the start time of the returned time series window.
		/// </summary>
		/// <param name="date"> The start time for the interval window.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Start(DateTime date);

		/// <summary>
		/// Sets the start time of the returned time series window.
		/// </summary>
		/// <param name="date">The start time for the interval window. Supported formats: "{+|-}nnnn" a relative time or "YYYY-MM-DD" a fixed date for end of day. </param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Start(string date);


		/// <summary>
		/// Sets the end time of the returned time series window.
		/// </summary>
		/// <param name="date">The end time for the interval window.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition End(DateTime date);

		/// <summary>
		/// Sets the end time of the returned time series window.
		/// </summary>
		/// <param name="date">The end time for the interval window. Supported formats: "{+|-}nnnn" a relative time or "YYYY-MM-DD" a fixed date for end of day. </param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition End(string date);


		/// <summary>
		/// Sets the adjustment methods to apply to historical pricing values.
		/// </summary>
		/// <param name="adjustments"> <see cref="Adjustments"/>. If not specified, adjusModel do not use.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Adjustments(params Adjustments[] adjustments);

		/// <summary>
		/// Sets the adjustment methods to apply to historical pricing values.
		/// </summary>
		/// <param name="adjustments"> <see cref="Adjustments"/>. If not specified, adjusModel do not use.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Adjustments(IEnumerable<Adjustments> adjustments);


		/// <summary>
		/// Maximum number of events to return.
		/// </summary>
		/// <param name="count">Maximum number of events to return. For Streaming endpoint, count per one streaming message.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Count(uint count);


		/// <summary>
		/// Sets the trading sessions to filter events.
		/// </summary>
		/// <param name="sessions"> <see cref="Sessions"/>. If not specified, events are returned for all sessions.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Sessions(params Sessions[] sessions);

		/// <summary>
		/// Sets the trading sessions to filter events.
		/// </summary>
		/// <param name="sessions"> <see cref="Sessions"/>. If not specified, events are returned for all sessions.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Sessions(IEnumerable<Sessions> sessions);


		/// <summary>
		/// Sets the quality of service for the intraday summary intervals.
		/// </summary>
		/// <param name="qos"> <see cref="HistoricalPricing.Qos"/>. If not specified, <see cref="HistoricalPricing.Qos.Realtime"/> is used. </param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Qos(Qos qos);


		/// <summary>
		/// Specifies the service to use for this request if the service's account has more than one service.
		/// </summary>
		/// <param name="service">The specified service provides quality control and validation for the content - for example: charges, trades, dividend events, market quotes, etc.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Service(string service);


		/// <summary>
		/// The closure to be passed back to the user's callback(s).
		/// </summary>
		/// <param name="closure">This parameter should be used to pass back to the client any html you wish to review along with the rest of the returned data.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition Closure(object closure);


		/// <summary>
		/// Enables you to add extended params if you need it.
		/// </summary>
		/// <param name="extendedParams">The <see cref="Newtonsoft.Json.Linq.JObject"/> available in <see cref="Newtonsoft.Json.Linq"/> namespace.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition ExtendedParams(Newtonsoft.Json.Linq.JObject extendedParams);


		/// <summary>
		/// Determine Snapshot initialization position. Default false, Snapshot will start from latest events. True, Snapshot will start from first events.
		/// </summary>
		/// <param name="pinStart">Determine Snapshot initialization position. Default false, Snapshot start from latest events. True, Snapshot will start from first events.</param>
		/// <returns><see cref="IEventsDefinition" />.</returns>
		public IEventsDefinition PinStart(bool pinStart);


		/// <summary>
		/// Get Snapshot by Events data definition with defautl session.
		/// </summary>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(Action<IDataSetResponse, IEventsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Events data definition with specified session
		/// </summary>
		/// <param name="session">Session to use for Snapshot request</param>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(ISession? session, Action<IDataSetResponse, IEventsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Events data definition with defautl session.
		/// </summary>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IEventsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Events data definition with specified session
		/// </summary>
		/// <param name="session">Session to use for Snapshot request</param>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(ISession? session, Action<IDataSetResponse, IEventsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);


		/// <summary>
		/// Get Streaming by Events data definition with defautl session.
		/// </summary>
		/// <returns><see cref="IEventsStream"/> to configure and open the stream.</returns>
		IEventsStream GetStream();

		/// <summary>
		/// Get Streaming by Events data definition with specified session.
		/// </summary>
		/// <param name="session">Session to use for Streaming request</param>
		/// <returns><see cref="IEventsStream"/> to configure and open the stream.</returns>
		IEventsStream GetStream(ISession? session);
		
		/// <summary>
		/// Properties filled from the definition
		/// </summary>
		IEventsDefinitionParams Properties { get; }
	}
}
