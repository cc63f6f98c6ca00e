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
	public interface ISingleEventDefinition : IDataSetDefinition
	{
		/// <summary>
		/// Sets the RIC code for the instrument you require
		/// Required.
		/// </summary>
		/// <param name="universe">RIC code for the instrument.</param>
		/// <returns><see cref="ISingleEventDefinition"/>.</returns>
		ISingleEventDefinition Universe(String universe);


		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="ISingleEventDefinition"/>.</returns>
		ISingleEventDefinition Fields(params String[] fields);

		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="ISingleEventDefinition"/>.</returns>
		ISingleEventDefinition Fields(IEnumerable<String> fields);


		/// <summary>
		/// Sets the categories of tick history you wish to request. Each <see cref="EventType"/> is a separate category.
		/// When multiple event types are specified, events are merged in chronological order.
		/// </summary>
		/// <param name="eventTypes"> Categories of tick history you wish to request.
		/// If eventTypes is not specified, event type Trade is used. When this parameter is specified and the related Fields is not or is empty, error thrown.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		ISingleEventDefinition EventTypes(params EventType[] eventTypes);
	
		/// <summary>
		/// Sets the categories of tick history you wish to request. Each <see cref="EventType"/> is a separate category.
		/// When multiple event types are specified, events are merged in chronological order.
		/// </summary>
		/// <param name="eventTypes"> Categories of tick history you wish to request.
		/// If eventTypes is not specified, event type Trade is used. When this parameter is specified and the related Fields is not or is empty, error thrown.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		ISingleEventDefinition EventTypes(IEnumerable<EventType> eventTypes);
		

		/// <summary>
		/// Sets the start time of the returned time series window.
		/// </summary>
		/// <param name="date"> The start time for the interval window.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Start(DateTime date);

		/// <summary>
		/// Sets the start time of the returned time series window.
		/// </summary>
		/// <param name="date">The start time for the interval window. Supported formats: "{+|-}nnnn" a relative time or "YYYY-MM-DD" a fixed date for end of day. </param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Start(string date);


		/// <summary>
		/// Sets the end time of the returned time series window.
		/// </summary>
		/// <param name="date">The end time for the interval window.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition End(DateTime date);

		/// <summary>
		/// Sets the end time of the returned time series window.
		/// </summary>
		/// <param name="date">The end time for the interval window. Supported formats: "{+|-}nnnn" a relative time or "YYYY-MM-DD" a fixed date for end of day. </param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition End(string date);


		/// <summary>
		/// Sets the adjustment methods to apply to historical pricing values.
		/// </summary>
		/// <param name="adjustments"> <see cref="Adjustments"/>. If not specified, adjusModel do not use.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Adjustments(params Adjustments[] adjustments);

		/// <summary>
		/// Sets the adjustment methods to apply to historical pricing values.
		/// </summary>
		/// <param name="adjustments"> <see cref="Adjustments"/>. If not specified, adjusModel do not use.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Adjustments(IEnumerable<Adjustments> adjustments);


		/// <summary>
		/// Sets the quality of service for the intraday summary intervals.
		/// </summary>
		/// <param name="qos"> <see cref="HistoricalPricing.Qos"/>. If not specified, <see cref="HistoricalPricing.Qos.Realtime"/> is used. </param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Qos(Qos qos);
				

		/// <summary>
		/// Sets the trading sessions to filter events.
		/// </summary>
		/// <param name="sessions"> <see cref="Sessions"/>. If not specified, events are returned for all sessions.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Sessions(params Sessions[] sessions);

		/// <summary>
		/// Sets the trading sessions to filter events.
		/// </summary>
		/// <param name="sessions"> <see cref="Sessions"/>. If not specified, events are returned for all sessions.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Sessions(IEnumerable<Sessions> sessions);
		

		/// <summary>
		/// The closure to be passed back to the user's callback(s).
		/// </summary>
		/// <param name="closure">This parameter should be used to pass back to the client any html you wish to review along with the rest of the returned data.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition Closure(object closure);


		/// <summary>
		/// Enables you to add extended params if you need it.
		/// </summary>
		/// <param name="extendedParams">The <see cref="Newtonsoft.Json.Linq.JObject"/> available in <see cref="Newtonsoft.Json.Linq"/> namespace.</param>
		/// <returns><see cref="ISingleEventDefinition" />.</returns>
		public ISingleEventDefinition ExtendedParams(Newtonsoft.Json.Linq.JObject extendedParams);


		/// <summary>
		/// Get Snapshot by Single Event definition with defautl session.
		/// </summary>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Single Event definition with specified session
		/// </summary>
		/// <param name="session">Session to use for Snapshot request</param>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(ISession? session, Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Single Event definition with defautl session.
		/// </summary>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Single Event definition with specified session
		/// </summary>
		/// <param name="session">Session to use for Snapshot request</param>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(ISession? session, Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
		
		/// <summary>
		/// Properties filled from the definition
		/// </summary>
		ISingleEventDefinitionParams Properties { get; }
	}
}
