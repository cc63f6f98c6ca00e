using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Content.Data;
using static MELTANO.Data.Content.HistoricalPricing.Summaries;
using static MELTANO.Data.Content.HistoricalPricing.Events;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;
using MELTANO.Data.Content.Warning;

namespace MELTANO.Data.Content.HistoricalPricing
{
	/// <summary>
	/// Defines the set of parameters that describe how the request will be submitted.
	/// </summary>
	public interface ISummariesDefinition : IDataSetDefinition
	{
		/// <summary>
		/// Sets the RIC code for the instrument you require
		/// Required.
		/// </summary>
		/// <param name="universe">RIC code for the instrument.</param>
		/// <returns><see cref="ISummariesDefinition"/>.</returns>
		ISummariesDefinition Universe(params String[] universe);

		/// <summary>
		/// Sets the RIC code for the instrument you require
		/// Required.
		/// </summary>
		/// <param name="universe">RIC code for the instrument. </param>
		/// <returns><see cref="ISummariesDefinition"/>.</returns>
		ISummariesDefinition Universe(IEnumerable<String> universe);


		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="ISummariesDefinition"/>.</returns>
		ISummariesDefinition Fields(params String[] fields);

		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="ISummariesDefinition"/>.</returns>
		ISummariesDefinition Fields(IEnumerable<String> fields);


		/// <summary>
		/// Sets the summary interval.
		/// </summary>
		/// <param name="interval">Required. The summary interval.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Interval(Interval interval);


		/// <summary>
		/// Sets the start time of the returned time series window.
		/// </summary>
		/// <param name="date"> The start time for the interval window.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Start(DateTime date);

		/// <summary>
		/// Sets the start time of the returned time series window.
		/// </summary>
		/// <param name="date">The start time for the interval window. Supported formats: "{+|-}nnnn" a relative time or "YYYY-MM-DD" a fixed date for end of day. </param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Start(string date);


		/// <summary>
		/// Sets the end time of the returned time series window.
		/// </summary>
		/// <param name="date">The end time for the interval window.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition End(DateTime date);
		
		/// <summary>
		/// Sets the end time of the returned time series window.
		/// </summary>
		/// <param name="date">The end time for the interval window. Supported formats: "{+|-}nnnn" a relative time or "YYYY-MM-DD" a fixed date for end of day. </param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition End(string date);


		/// <summary>
		/// Sets the adjustment methods to apply to historical pricing values.
		/// </summary>
		/// <param name="adjustments"> <see cref="Adjustments"/>. If not specified, adjusModel do not use.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Adjustments(params Adjustments[] adjustments);
		
		/// <summary>
		/// Sets the adjustment methods to apply to historical pricing values.
		/// </summary>
		/// <param name="adjustments"> <see cref="Adjustments"/>. If not specified, adjusModel do not use.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Adjustments(IEnumerable<Adjustments> adjustments);


		/// <summary>
		/// Maximum number of events to return.
		/// </summary>
		/// <param name="count">Maximum number of events to return. For Streaming endpoint, count per one streaming message.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Count(uint count);


		/// <summary>
		/// Sets the trading sessions to filter events.
		/// </summary>
		/// <param name="sessions"> <see cref="Sessions"/>. If not specified, events are returned for all sessions.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Sessions(params Sessions[] sessions);
		
		/// <summary>
		/// Sets the trading sessions to filter events.
		/// </summary>
		/// <param name="sessions"> <see cref="Sessions"/>. If not specified, events are returned for all sessions.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Sessions(IEnumerable<Sessions> sessions);

		
		/// <summary>
		/// Sets the intraday summary interval timestamps to either beginning or end of interval.
		/// </summary>
		/// <param name="label"> <see cref="TimestampLabel"/></param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition TimestampLabel(TimestampLabel label);


		/// <summary>
		/// Sets the quality of service for the intraday summary intervals.
		/// </summary>
		/// <param name="qos"> <see cref="HistoricalPricing.Qos"/>. If not specified, <see cref="HistoricalPricing.Qos.Realtime"/> is used. </param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Qos(Qos qos);


		/// <summary>
		/// Specifies the service to use for this request if the service's account has more than one service.
		/// </summary>
		/// <param name="service">The specified service provides quality control and validation for the content - for example: charges, trades, dividend events, market quotes, etc.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Service(string service);
		
		
		/// <summary>
		/// Determine Snapshot initialization position. Default false, Snapshot will start from latest summary. True, Snapshot will start from first summary.
		/// </summary>
		/// <param name="pinStart">Determine Snapshot initialization position. Default false, Snapshot start from latest summary. True, Snapshot will start from first summary.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition PinStart(bool pinStart);


		/// <summary>
		/// Enables you to add extended params if you need it.
		/// </summary>
		/// <param name="extendedParams">The <see cref="Newtonsoft.Json.Linq.JObject"/> available in <see cref="Newtonsoft.Json.Linq"/> namespace.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition ExtendedParams(Newtonsoft.Json.Linq.JObject extendedParams);


		/// <summary>
		/// The closure to be passed back to the user's callback(s).
		/// </summary>
		/// <param name="closure">This parameter should be used to pass back to the client any html you wish to review along with the rest of the returned data.</param>
		/// <returns><see cref="ISummariesDefinition" />.</returns>
		public ISummariesDefinition Closure(object closure);


		/// <summary>
		/// Get Snapshot by Summaries data definition with defautl session.
		/// </summary>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(Action<IDataSetResponse, ISummariesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Summaries data definition with specified session
		/// </summary>
		/// <param name="session">Session to use for Snapshot request</param>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(ISession? session, Action<IDataSetResponse, ISummariesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);


		/// <summary>
		/// Get Snapshot by Summaries data definition with defautl session.
		/// </summary>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, ISummariesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get Snapshot by Summaries data definition with specified session
		/// </summary>
		/// <param name="session">Session to use for Snapshot request</param>
		/// <param name="cb">the data handling method with the actual return to our user.
		/// <see cref="Action"/>.</param>
		/// <param name="cancellationToken">The cancellation token (optional).</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(ISession? session, Action<IDataSetResponse, ISummariesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);


		/// <summary>
		/// Get Streaming by Summaries data definition with defautl session.
		/// </summary>
		/// <returns><see cref="ISummariesStream"/> to configure and open the stream.</returns>
		ISummariesStream GetStream();

		/// <summary>
		/// Get Streaming by Summaries data definition with specified session.
		/// </summary>
		/// <param name="session">Session to use for Streaming request</param>
		/// <returns><see cref="ISummariesStream"/> to configure and open the stream.</returns>
		ISummariesStream GetStream(ISession? session);
		

		/// <summary>
		/// Properties filled from the definition
		/// </summary>
		ISummariesDefinitionParams Properties { get; }
	}
}
