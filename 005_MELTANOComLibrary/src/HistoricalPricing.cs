/*
 * A COM-visible builder lets Excel or VBA callers collect historical pricing request settings
 * through chained setter calls, then either fetch data once through GetData or open a live stream
 * through OpenStream. Settings live in nullable fields, and null means "not specified", so
 * DefineProperties leaves that property off the request definition. GetData picks the blend, merge
 * or summary path from GRIDFORMAT. Each path builds Events or Summaries definitions, depending on
 * whether the interval is Event, and shapes the responses with HistoricalResponse, optionally
 * writing them at a worksheet cell. For intraday requests with TIMEZONE:LOCAL, each instrument's
 * operating timezone is fetched first. Every GetData call ends in Reset, while a stream keeps its
 * settings and forwards insert, update, status and error callbacks to the COM events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using MELTANO.Data.Content.Data;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using NLog;
using NLogManager = NLog.LogManager;
using TimeZoneConverter;

using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Delivery.Stream;
using MELTANO.Data.Content.HistoricalPricing;
using static MELTANO.Data.Content.HistoricalPricing.Events;
using static MELTANO.Data.Content.HistoricalPricing.Summaries;

namespace MELTANO.ComLibrary
{
	/// <summary>
	/// ClassInterfaceType.None exposes the members only through IHistoricalPricing, and
	/// ComSourceInterfaces publishes the events below to COM clients through
	/// IHistoricalPricingEvents.
	/// </summary>
	[ComVisible(true), GuidAttribute("B9EE878E-E862-4647-B650-F87AA489F020"),
	ClassInterface(ClassInterfaceType.None),
	ComSourceInterfaces(typeof(IHistoricalPricingEvents))]
	public class HistoricalPricing : IHistoricalPricing
	{
		/// <summary>
		/// In both delegates, item is the instrument the callback concerns; CloseCb passes an empty
		/// string for it.
		/// </summary>
		public delegate void HPDataHandler(string item, DataContainer data);
		public delegate void HPMsgHandler(string item, string data);
		/// <summary>
		/// InsertCb carries the shaped initial data of a stream, and UpdateCb carries each later
		/// update.
		/// </summary>
		public event HPDataHandler InsertCb;
		public event HPDataHandler UpdateCb;
		public event HPMsgHandler StatusCb;
		public event HPMsgHandler CloseCb;
		public event HPMsgHandler ErrorCb;
		/// <summary>
		/// WorksheetUpdateCb is handed to HistoricalResponse.LaunchUpdateTimer when a stream opens,
		/// and Reset does not clear it.
		/// </summary>
		public event MPWorksheetHandler WorksheetUpdateCb;
		private const int HRESULT_OBJECT_REQUIRED = unchecked((int)0x800A01A8);
		private const int HRESULT_EXCEL_BUSY = unchecked((int)0x800AC472);

		/// <summary>
		/// Each request setting starts null and is sent to the definition only once a setter has
		/// given it a value.
		/// </summary>
		private string[] _fields;
		private Interval? _interval;
		private DateTime? _startDate;
		private DateTime? _endDate;
		private int? _maxCount;
		private bool? _pinStart;
		private Adjustments[] _adjustments;
		private MELTANO.Data.Content.HistoricalPricing.HistoricalPricing.Sessions[] _sessions;
		private TimestampLabel? _timestampLabel;
		/// <summary>
		/// _eventTypes is set only by ProcessEventType, and only the events definition reads it.
		/// </summary>
		private MELTANO.Data.Content.HistoricalPricing.Events.EventType[] _eventTypes;
		/// <summary>
		/// _cell holds only the top-left cell of the target range; when it is non-null, results are
		/// written to the sheet from there.
		/// </summary>
		private Excel.Range _cell;
		private IEventsStream _eventsStream;
		private ISummariesStream _summariesStream;

		/// <summary>
		/// _historicalResponse is replaced on each OpenStream and disposed by CloseStream.
		/// </summary>
		private IHistoricalResponse _historicalResponse;
		/// <summary>
		/// Both mode objects are readonly, so they are filled by ParseInput and emptied by Clear
		/// rather than replaced.
		/// </summary>
		private readonly RequestMode _requestMode = new RequestMode();
		private readonly DisplayMode _displayMode = new DisplayMode();
		/// <summary>
		/// _localTimezones maps an instrument to the timezone read from TR.MASOperatingTZ;
		/// instruments without a string value get no entry.
		/// </summary>
		private readonly IDictionary<string, string> _localTimezones = new Dictionary<string, string>();
		private static readonly TimezoneMap _timezoneMap = new TimezoneMap();
		private static readonly NLog.Logger logger = NLogManager.GetCurrentClassLogger();

		/// <summary>
		/// Both short names and ISO-8601 duration names map to each interval. "1M" means one minute
		/// while "1MO" means one month, and "TICK" selects event data. Lookups are case-sensitive
		/// with the default comparer.
		/// </summary>
		private readonly Dictionary<string, IntervalEnum> _intervalMapping = new Dictionary<string, IntervalEnum>
		{
			{ "1D", IntervalEnum.P1D },
			{ "P1D", IntervalEnum.P1D },
			{ "1W", IntervalEnum.P1W },
			{ "P1W", IntervalEnum.P1W },
			{ "1MO", IntervalEnum.P1M },
			{ "P1M", IntervalEnum.P1M },
			{ "1Q", IntervalEnum.P3M },
			{ "P3M", IntervalEnum.P3M },
			{ "1Y", IntervalEnum.P1Y },
			{ "P1Y", IntervalEnum.P1Y },
			{ "1M", IntervalEnum.PT1M },
			{ "PT1M", IntervalEnum.PT1M },
			{ "5M", IntervalEnum.PT5M },
			{ "PT5M", IntervalEnum.PT5M },
			{ "10M", IntervalEnum.PT10M },
			{ "PT10M", IntervalEnum.PT10M },
			{ "30M", IntervalEnum.PT30M },
			{ "PT30M", IntervalEnum.PT30M },
			{ "60M", IntervalEnum.PT60M },
			{ "PT60M", IntervalEnum.PT60M },
			{ "TICK", IntervalEnum.EVENTS }
		};

		#region IHistoricalPricing implementation

		/// <summary>
		/// Returns false when neither stream exists, because a null stream makes its comparison
		/// false.
		/// </summary>
		public bool IsStreamActive => _summariesStream?.OpenState == Stream.State.Opened || _eventsStream?.OpenState == Stream.State.Opened;

		/// <summary>
		/// Accepts one int, or an object[] such as a VBA array, and checks each value against
		/// AdjustmentsEnum. The first invalid element stops the loop and leads to the throw. An
		/// empty array is accepted and stores an empty, non-null array.
		/// </summary>
		public IHistoricalPricing Adjustments(object adjustments)
		{
			string errorMsg = null;

			if (adjustments is int value)
			{
				if (Enum.IsDefined(typeof(AdjustmentsEnum), value))
				{
					_adjustments = new Adjustments[] { (Adjustments)value };
					return this;
				}
				else
				{
					errorMsg = $"Value {value} is invalid.";
				}
			}
			else
			{
				if (adjustments is object[] multipleValues)
				{
					var adjustmentList = new List<Adjustments>();
					foreach (var item in multipleValues)
					{
						if (Enum.IsDefined(typeof(AdjustmentsEnum), item))
						{
							adjustmentList.Add((Adjustments)item);
						}
						else
						{
							errorMsg = $"Element {item} is invalid.";
							break;
						}
					}
					if (errorMsg == null)
					{
						_adjustments = adjustmentList.ToArray();
						return this;
					}
				}
			}

			// This throw is reached by an undefined value, a bad element or any other argument
			// type; for another type errorMsg is null and adds nothing to the message.
			throw DefineCOMException("Invalid Adjustments specification. " + errorMsg + "Must be an Adjustments enum or array of Adjustments enum");
		}

		/// <summary>
		/// Zero and negative counts are rejected here, which keeps the later cast to uint in
		/// DefineProperties from wrapping.
		/// </summary>
		public IHistoricalPricing Count(int count)
		{
			if (count <= 0)
			{
				throw DefineCOMException("Count value must be > 0");
			}
			_maxCount = count;
			return this;
		}
		/// <summary>
		/// The value is stored as given; its Kind and time of day decide how DefineProperties and
		/// ConvertToUTCDateTime adjust it.
		/// </summary>
		public IHistoricalPricing Start(DateTime startDate)
		{
			_startDate = startDate;
			return this;
		}
		public IHistoricalPricing End(DateTime endDate)
		{
			_endDate = endDate;
			return this;
		}
		/// <summary>
		/// A string is split on commas or semicolons, trimmed, and stripped of empty entries, so
		/// "BID, ASK;;OPEN" becomes BID, ASK and OPEN. Any other Array is flattened element by
		/// element with nulls dropped, and every remaining element must be a string.
		/// </summary>
		public IHistoricalPricing Fields(object fields)
		{
			if (fields is string fieldsString)
			{
				_fields = Regex.Split(fieldsString, "[,;]")
							   .Select(s => s.Trim())
							   .Where(s => !String.IsNullOrEmpty(s))
							   .ToArray();
				return this;
			}
			else if (fields is string[] fieldsArray)
			{
				_fields = fieldsArray;
				return this;
			}
			else
			{
				string errorMsg = null;

				if (fields is Array array)
				{
					var itemArray = array.Cast<object>().ToArray();
					itemArray = itemArray.Where(item => item != null).ToArray();
					object errorElement = itemArray.FirstOrDefault(item => !(item is string));
					if (errorElement != null)
					{
						errorMsg = $"Element {errorElement} is type: {errorElement.GetType()}. ";
					}
					else
					{
						_fields = itemArray.Cast<string>().ToArray();
						return this;
					}
				}
				else
				{
					errorMsg = $"Field {fields} is type {fields.GetType()}. "; ;
				}

				throw DefineCOMException("Invalid Fields specification. " + errorMsg + "Must be string or array of strings");
			}
		}
		/// <summary>
		/// The cast is by numeric value, so IntervalEnum and Interval must keep matching values.
		/// </summary>
		public IHistoricalPricing Interval(IntervalEnum interval)
		{
			_interval = (Interval)interval;
			return this;
		}
		public IHistoricalPricing PinStart(bool pinStart)
		{
			_pinStart = pinStart;
			return this;
		}
		/// <summary>
		/// Accepts a SessionsEnum, an int or an object[], and checks each against SessionsEnum in
		/// the same way as Adjustments; a failure on any path ends in the throw below.
		/// </summary>
		public IHistoricalPricing Sessions(object sessions)
		{
			string errorMsg = null;

			if (sessions is SessionsEnum singleSessions)
			{
				if (Enum.IsDefined(typeof(SessionsEnum), singleSessions))
				{
					_sessions = new MELTANO.Data.Content.HistoricalPricing.HistoricalPricing.Sessions[] { (MELTANO.Data.Content.HistoricalPricing.HistoricalPricing.Sessions)singleSessions };
					return this;
				}
				else
				{
					errorMsg = $"Value {singleSessions} is invalid.";
				}
			}
			else if (sessions is int intValue)
			{
				if (Enum.IsDefined(typeof(SessionsEnum), intValue))
				{
					_sessions = new MELTANO.Data.Content.HistoricalPricing.HistoricalPricing.Sessions[] { (MELTANO.Data.Content.HistoricalPricing.HistoricalPricing.Sessions)intValue };
					return this;
				}
				else
				{
					errorMsg = $"Value {intValue} is invalid.";
				}
			}
			else
			{
				if (sessions is object[] multipleSessions)
				{
					var sessionsList = new List<MELTANO.Data.Content.HistoricalPricing.HistoricalPricing.Sessions>();
					foreach (var item in multipleSessions)
					{
						if (Enum.IsDefined(typeof(SessionsEnum), item))
						{
							sessionsList.Add((MELTANO.Data.Content.HistoricalPricing.HistoricalPricing.Sessions)item);
						}
						else
						{
							errorMsg = $"Element {item} is invalid.";
							break;
						}
					}
					if (errorMsg == null)
					{
						_sessions = sessionsList.ToArray();
						return this;
					}
				}
			}

			throw DefineCOMException("Invalid Sessions specification. " + errorMsg + "Must be a Sessions enum or array of Sessions enum");
		}

		/// <summary>
		/// The cast is by numeric value, so TimestampEnum and TimestampLabel must keep matching
		/// values.
		/// </summary>
		public IHistoricalPricing TimestampLabel(TimestampEnum timestampLabel)
		{
			_timestampLabel = (TimestampLabel)timestampLabel;
			return this;
		}

		/// <summary>
		/// After parsing, COUNT is routed through Count, so a count of zero or less throws.
		/// INTERVAL is looked up in _intervalMapping first, and a name not found there is tried as
		/// an event type: "TAS" gives Trade events with the Event interval, and an unknown name
		/// changes nothing.
		/// </summary>
		public IHistoricalPricing RequestMode(string requestMode)
		{
			_requestMode.ParseInput(requestMode);

			if (_requestMode.Count.HasValue)
			{
				Count(_requestMode.Count.Value);
			}
			if (_requestMode.Interval != null)
			{
				if (_intervalMapping.TryGetValue(_requestMode.Interval, out IntervalEnum intervalEnum))
				{
					Interval(intervalEnum);
				}
				else
				{
					ProcessEventType(_requestMode.Interval);
				}
			}
			return this;
		}

		/// <summary>
		/// Only parses; the display settings are read later by HistoricalResponse.
		/// </summary>
		public IHistoricalPricing DisplayMode(string displayMode)
		{
			_displayMode.ParseInput(displayMode);
			return this;
		}

		/// Get Historical data
		public IDataContainer GetData(object instruments)
		{
			// The finally runs Reset after every call, including failed ones, so settings, the
			// target cell and event subscriptions never carry over into the next request.
			try
			{
				// A string of instruments is split exactly as Fields splits field lists.
				if (instruments is string instrumentsString)
				{
					var instrumentsStringArray = Regex.Split(instrumentsString, "[,;]")
										   .Select(s => s.Trim())
										   .Where(s => !String.IsNullOrEmpty(s))
										   .ToArray();
					return GetData(instrumentsStringArray);
				}
				else if (instruments is string[] instrumentsArray)
				{
					return GetData(instrumentsArray);
				}
				else
				{
					string errorMsg = null;

					// COM arrays are flattened with nulls dropped, and any non-string element is
					// reported in the message.
					if (instruments is Array array)
					{
						var itemArray = array.Cast<object>().ToArray();
						itemArray = itemArray.Where(item => item != null).ToArray();
						object errorElement = itemArray.FirstOrDefault(item => !(item is string));
						if (errorElement != null)
						{
							errorMsg = $"Element {errorElement} is type: {errorElement.GetType()}. ";
						}
						else
						{
							string[] tmpInstrumentArray = itemArray.Cast<string>().ToArray();
							return GetData(tmpInstrumentArray);
						}
					}
					else
					{
						errorMsg = $"Instrument {instruments} is type {instruments.GetType()}. "; ;
					}

					// This throw happens inside the try, so Reset still runs.
					throw DefineCOMException("Invalid instruments specification. " + errorMsg + "Must be string or array of strings");
				}
			}
			finally
			{
				Reset();
			}
		}

		/// <summary>
		/// Accepts a single instrument string only. The timezone lookup runs before the stream
		/// opens, so _localTimezones is ready when the first callback shapes data. Unlike GetData,
		/// no Reset follows, so the settings remain for later calls.
		/// </summary>
		public void OpenStream(object instrument, string service = null, string frequency = null)
		{
			if (instrument is string instrumentString)
			{
				VerifyTimezone(instrumentString);

				var freq = new Frequency();
				freq.ParseInput(frequency);

				// The events stream is used only when the interval is Event (Interval(EVENTS) or
				// INTERVAL:TICK, TAS, TAQ or TASTAQ). Every other case, including no interval at
				// all, opens a summaries stream.
				if (_interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.Event)
				{
					OpenEventsStream(instrumentString, freq, service);
				}
				else
				{
					OpenSummariesStream(instrumentString, freq, service);
				}
			}
			else
			{
				throw DefineCOMException($"Invalid instruments specification. Element {instrument} is type {instrument.GetType()}. Stream only supports single item.");
			}
		}

		/// <summary>
		/// Disposes the response and closes whichever stream exists, then nulls both so
		/// IsStreamActive turns false. CloseCb is raised even when no stream was open.
		/// </summary>
		public void CloseStream()
		{
			_historicalResponse?.Dispose();
			_summariesStream?.Close();
			_eventsStream?.Close();
			_summariesStream = null;
			_eventsStream = null;
			CloseCb?.Invoke("", "Stream closed");
		}

		public IHistoricalPricing DisplayCell(Excel.Range cell)
		{
			// Only the top-left cell of the given range is kept, and a null range clears the
			// target.
			_cell = cell?.Cells[1, 1];
			return this;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// On insert, the data is shaped and written to the sheet at once; on update, it is only
		/// buffered for the worksheet update timer. A Snap frequency closes the stream after the
		/// first insert.
		/// </summary>
		private void OpenEventsStream(string instr, Frequency freq, string service)
		{
			IEventsDefinition definition = Events.Definition(new string[] { instr })
												 .Service(service);

			// Passing the instrument makes DefineProperties set it as the definition's Closure.
			DefineProperties(definition, instr);

			_historicalResponse = new HistoricalResponse(_requestMode, _displayMode);

			_eventsStream = definition.GetStream();
			_eventsStream.OnInsert((data, stream) =>
			{
				var insertData = ProcessStreamData(_historicalResponse, instr, data);
				if (_cell != null)
				{
					_historicalResponse.InsertRange(_cell);
				}
				InsertCb?.Invoke(instr, insertData as DataContainer);
				if (freq.Type == FrequencyType.Snap)
				{
					// CloseStream runs inside the insert callback, after InsertCb has received the
					// snapshot.
					CloseStream();
				}
			})
				.OnUpdate((data, stream) =>
				{
					var updateData = ProcessStreamData(_historicalResponse, instr, data);
					if (_cell != null)
					{
						_historicalResponse.BufferUpdate();
					}
					UpdateCb?.Invoke(instr, updateData as DataContainer);
				})
				.OnStatus((status, stream) => { StatusCb?.Invoke(instr, status.ToString()); })
				.OnError((error, stream) => { ErrorCb?.Invoke(instr, error.ToString()); });

			// The stream is opened synchronously, so OpenStream returns only after opening
			// completes, and then the update timer is started.
			_eventsStream.OpenAsync().GetAwaiter().GetResult();
			_historicalResponse?.LaunchUpdateTimer(_cell, _eventsStream, WorksheetUpdateCb);
		}

		/// <summary>
		/// Follows the same flow as OpenEventsStream, but uses a summaries definition.
		/// </summary>
		private void OpenSummariesStream(string instr, Frequency freq, string service)
		{
			ISummariesDefinition definition = Summaries.Definition(new string[] {instr})
													   .Service(service);

			DefineProperties(definition, instr);
			
			_historicalResponse = new HistoricalResponse(_requestMode, _displayMode);

			_summariesStream = definition.GetStream();
			_summariesStream.OnInsert((data, stream) =>
			{
				var insertData = ProcessStreamData(_historicalResponse, instr, data);
				if (_cell != null)
				{
					_historicalResponse.InsertRange(_cell);
				}
				InsertCb?.Invoke(instr, insertData as DataContainer);
				if (freq.Type == FrequencyType.Snap)
				{
					CloseStream();
				}
			})
				.OnUpdate((data, stream) =>
				{
					var updateData = ProcessStreamData(_historicalResponse, instr, data);
					if (_cell != null)
					{
						_historicalResponse.BufferUpdate();
					}
					UpdateCb?.Invoke(instr, updateData as DataContainer);
				})
				.OnStatus((status, stream) => { StatusCb?.Invoke(instr, status.ToString()); })
				.OnError((error, stream) => { ErrorCb?.Invoke(instr, error.ToString()); });

			// Realtime blending is enabled before opening, so the snapshot also takes in realtime
			// data.
			_summariesStream.BlendRealtimeInSnapshot(true)
							.OpenAsync()
							.GetAwaiter()
							.GetResult();

			_historicalResponse?.LaunchUpdateTimer(_cell, _summariesStream, WorksheetUpdateCb);
		}

		/// <summary>
		/// GRIDFORMAT is compared in lower case, and an absent value means summary. Only blend
		/// receives _maxCount. An unknown value throws from inside the stream callback that called
		/// this method.
		/// </summary>
		private IDataContainer ProcessStreamData(IHistoricalResponse response, string item, IDataSet data)
		{
			IDataContainer container;

			switch (_requestMode.Gridformat?.ToLower())
			{
				case "blend":
					container = response.BlendStream(item, data, _localTimezones, _maxCount);
					break;
				case "merge":
					container = response.MergeStream(item, data, _localTimezones);
					break;
				case "summary":
				case null:
					container = response.SummarizeStream(item, data, _localTimezones);
					break;
				default:
					throw DefineCOMException("Error: Invalid GRIDFORMAT identifer '" + _requestMode.Gridformat + "'.");
			}
			return container;
		}

		//Set event types from param object
		private void ProcessEventType(string interval)
		{
			switch (interval)
			{
				case "TAS":
					_eventTypes = new MELTANO.Data.Content.HistoricalPricing.Events.EventType[] { EventType.Trade };
					break;
				case "TAQ":
					_eventTypes = new MELTANO.Data.Content.HistoricalPricing.Events.EventType[] { EventType.Quote };
					break;
				case "TASTAQ":
					_eventTypes = new MELTANO.Data.Content.HistoricalPricing.Events.EventType[] { EventType.Trade, EventType.Quote };
					break;
				default:
					return;
			}
			// Setting the Event interval sends later GetData and OpenStream calls down the events
			// path.
			_interval = MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.Event;
		}

		/// <summary>
		/// The events definition takes no interval, adjustments or timestamp label. An end at
		/// exactly midnight is stretched to 23:59:59 of that day and written back to _endDate, so
		/// repeated calls see the already-adjusted value.
		/// </summary>
		private IEventsDefinition DefineProperties(IEventsDefinition definition, string instrument = null)
		{
			if (_fields != null)
			{
				definition.Fields(_fields);
			}
			if (_startDate != null)
			{
				definition.Start(ConvertToUTCDateTime(_startDate.Value));
			}
			if (_endDate != null)
			{
				if (_endDate.Value.TimeOfDay == TimeSpan.Zero)
				{
					_endDate = _endDate.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
				}
				definition.End(ConvertToUTCDateTime(_endDate.Value));
			}
			if (_maxCount != null)
			{
				definition.Count((uint)_maxCount.Value);
			}
			if (_pinStart != null)
			{
				definition.PinStart(_pinStart.Value);
			}
			if (_sessions != null)
			{
				definition.Sessions(_sessions);
			}
			if (_eventTypes != null)
			{
				definition.EventTypes(_eventTypes);
			}
			if (instrument != null)
			{
				definition.Closure(instrument);
			}
			return definition;
		}

		/// <summary>
		/// For intraday intervals, a midnight start moves to 00:00:01 and a midnight end moves to
		/// 23:59:59 of the same day, and both are written back to the fields. For interday
		/// intervals, times are left alone because ConvertToUTCDateTime keeps only the date.
		/// </summary>
		private ISummariesDefinition DefineProperties(ISummariesDefinition definition, string instrument = null)
		{
			if (_fields != null)
			{
				definition.Fields(_fields);
			}
			if (_interval != null)
			{
				definition.Interval(_interval.Value);
			}
			if (_startDate != null)
			{
				if (!IsInterday() && _startDate.Value.TimeOfDay == TimeSpan.Zero)
				{
					_startDate = _startDate.Value.Date.AddSeconds(1);
				}
				definition.Start(ConvertToUTCDateTime(_startDate.Value));
			}
			if (_endDate != null)
			{
				if (!IsInterday() && _endDate.Value.TimeOfDay == TimeSpan.Zero)
				{
					_endDate = _endDate.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
				}
				definition.End(ConvertToUTCDateTime(_endDate.Value));
			}
			// _maxCount is positive because Count checks it, so the uint cast keeps its value.
			if (_maxCount != null)
			{
				definition.Count((uint)_maxCount.Value);
			}
			if (_pinStart != null)
			{
				definition.PinStart(_pinStart.Value);
			}
			if (_adjustments != null)
			{
				definition.Adjustments(_adjustments);
			}
			if (_sessions != null)
			{
				definition.Sessions(_sessions);
			}
			if (_timestampLabel != null)
			{
				definition.TimestampLabel(_timestampLabel.Value);
			}

			if (instrument != null)
			{
				definition.Closure(instrument);
			}

			return definition;
		}

		/// <summary>
		/// Looks up timezones first, then dispatches on GRIDFORMAT. A COMException has already been
		/// logged by DefineCOMException and is rethrown unchanged. A TimeZoneNotFoundException or
		/// any other exception is logged and wrapped with its message.
		/// </summary>
		private IDataContainer GetData(string[] instruments)
		{
			try
			{
				VerifyTimezone(instruments);
				IDataContainer container;

				switch (_requestMode.Gridformat?.ToLower())
				{
					case "blend":
						container = GetBlendedData(instruments);
						break;
					case "merge":
						container = GetMergedData(instruments);
						break;
					case "summary":
					case null:
						container = GetSummaryData(instruments);
						break;
					default:
						throw DefineCOMException("Error: Invalid GRIDFORMAT identifer '" + _requestMode.Gridformat + "'.");
				}
				return container;
			}
			catch (TimeZoneNotFoundException ex)
			{
				throw DefineCOMException(ex, "Error processing Historical response. TimeZone " + ex.Message + " - See logs for details.");
			}
			catch (COMException)
			{
				// Fall through DefineCOMException()
				throw;
			}
			catch (Exception ex)
			{
				throw DefineCOMException(ex, "Error processing Historical response. " + ex.Message + " - See logs for details.");
			}
		}

		/// <summary>
		/// Blending is refused for event data. One request per instrument runs concurrently, and
		/// Task.WhenAll returns the responses in the same order as the instruments.
		/// </summary>
		private IDataContainer GetBlendedData(string[] instruments)
		{
			if (_interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.Event)
			{
				throw DefineCOMException("Cannot blend event-based data. Try GRIDFORMAT:MERGE.");
			}

			var tasks = new List<Task<IDataSetResponse>>();
			foreach (var item in instruments)
			{
				ISummariesDefinition definition = Summaries.Definition(new string[] { item });

				DefineProperties(definition);

				tasks.Add(definition.GetDataAsync());
			}
			var responses = Task.WhenAll(tasks)
								.GetAwaiter()
								.GetResult();

			// Each call builds a new HistoricalResponse, which shapes the data and also fills the
			// worksheet.
			HistoricalResponse hisresponse = new HistoricalResponse(_requestMode, _displayMode);

			var output = hisresponse.BlendData(responses, _localTimezones, _maxCount);

			if (_cell != null)
			{
				hisresponse.PopulateWorksheet(_cell.Cells[1, 1]);
			}

			return output;
		}

		/// <summary>
		/// Issues one concurrent request per instrument, using events or summaries definitions by
		/// interval, and merges the results in instrument order.
		/// </summary>
		private IDataContainer GetMergedData(string[] instruments)
		{
			var tasks = new List<Task<IDataSetResponse>>();
			foreach (var item in instruments)
			{
				IDataSetDefinition definition;
				if (_interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.Event)
				{
					definition = DefineProperties(Events.Definition(new string[] { item }));
				}
				else
				{
					definition = DefineProperties(Summaries.Definition(new string[] { item }));
				}

				tasks.Add(definition.GetDataAsync());
			}
			var responses = Task.WhenAll(tasks)
								.GetAwaiter()
								.GetResult();

			HistoricalResponse hisresponse = new HistoricalResponse(_requestMode, _displayMode);

			var output = hisresponse.MergeData(responses, _localTimezones);

			if (_cell != null)
			{
				hisresponse.PopulateWorksheet(_cell.Cells[1, 1]);
			}

			return output;
		}

		/// <summary>
		/// Sends all instruments in a single synchronous request, unlike the blend and merge paths.
		/// </summary>
		private IDataContainer GetSummaryData(string[] instruments)
		{
			IDataSetDefinition definition;
			if (_interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.Event)
			{
				definition = DefineProperties(Events.Definition(instruments));
			}
			else
			{
				definition = DefineProperties(Summaries.Definition(instruments));
			}

			var response = definition.GetData();

			HistoricalResponse hisresponse = new HistoricalResponse(_requestMode, _displayMode);

			var output = hisresponse.SummarizeData(response, _localTimezones);

			if (_cell != null)
			{
				hisresponse.PopulateWorksheet(_cell.Cells[1, 1]);
			}

			return output;
		}

		/// <summary>
		/// The map is cleared on every call, and a lookup happens only for intraday intervals when
		/// TIMEZONE is "local" in any case.
		/// </summary>
		private void VerifyTimezone(string instrument)
		{
			_localTimezones.Clear();
			if (!IsInterday() && _requestMode.Timezone.ToLower() == "local")
			{
				IDataSetDefinition definition = MELTANO.Data.Content.Data.FundamentalAndReference.Definition(new string[] { instrument })
													  .Fields(new string[] { "TR.MASOperatingTZ" });

				var response = definition.GetData();

				ProcessTimezone(response);
			}
		}

		/// <summary>
		/// Does the same as the single-instrument overload, but fetches all instruments' timezones
		/// in one request.
		/// </summary>
		private void VerifyTimezone(string[] instruments)
		{
			// Need to load the exchange/timezone data as needed
			_localTimezones.Clear();
			if (!IsInterday() && _requestMode.Timezone.ToLower() == "local")
			{
				IDataSetDefinition definition = MELTANO.Data.Content.Data.FundamentalAndReference.Definition(instruments)
													  .Fields(new string[] { "TR.MASOperatingTZ" });

				var response = definition.GetData();

				ProcessTimezone(response);
			}
		}

		/// <summary>
		/// An unsuccessful response throws with its HTTP status. Each record's timezone is read
		/// from the first row, second column. A parsing exception is only logged, so the map may
		/// end up partly filled.
		/// </summary>
		private void ProcessTimezone(IDataSetResponse response)
		{
			if (response.IsSuccess == false)
			{
				throw DefineCOMException(string.Format("Historical request failed. Failed to retrieve Timezone details: {0}", response.HttpStatus));
			}

			try
			{
				foreach (var record in response.Data.Records)
				{
					var timezoneToken = record.Data[0][1];
					if (timezoneToken.Type == JTokenType.String)
					{
						_localTimezones[record.Universe.Instrument] = timezoneToken.ToString();
					}
					else
					{
						logger.Warn("Failed to retrieve timezone for: " + record.Universe.Instrument + ". Default to UTC.");
					}
				}
			}
			catch (Exception ex)
			{
				logger.Warn("Failed to process HistoricalPricing local timezone response. " + ex.Message);
			}
		}

		/// <summary>
		/// For interday intervals, the time is dropped and the date is labelled UTC. An intraday
		/// value already in UTC is returned as is. LOCAL relabels the clock time as UTC without
		/// shifting it. USER converts from the machine's timezone, so 10:00 at UTC+2 becomes 08:00
		/// UTC. Any other name is mapped to a system timezone id.
		/// </summary>
		private DateTime ConvertToUTCDateTime(DateTime isoDateTime)
		{
			if (IsInterday())
			{
				return DateTime.SpecifyKind(isoDateTime.Date, DateTimeKind.Utc);
			}

			if (isoDateTime.Kind == DateTimeKind.Utc)
			{
				return isoDateTime;
			}

			TimeZoneInfo timeZone = null;
			switch (_requestMode.Timezone.ToUpper())
			{
				case "LOCAL":
					return DateTime.SpecifyKind(isoDateTime, DateTimeKind.Utc);
				case "USER":
					timeZone = TimeZoneInfo.Local;
					break;
				default:
					if (_timezoneMap.TryGetID(_requestMode.Timezone.ToUpper(), out var windowTimezone))
					{
						timeZone = TimeZoneInfo.FindSystemTimeZoneById(windowTimezone);
					}
					else
					{
						// An unknown name falls back to the machine's timezone and resets TIMEZONE
						// to its default, so later calls skip this warning.
						timeZone = TimeZoneInfo.Local;
						logger.Warn("Unknown TIMEZONE specification: " + _requestMode.Timezone + ". Reset to default.");
						_requestMode.SetDefaultTimezone();
					}
					break;
			}
			return TimeZoneInfo.ConvertTimeToUtc(isoDateTime, timeZone);
		}

		/// <summary>
		/// No interval counts as interday, along with the day-or-longer intervals listed; minute
		/// and Event intervals are intraday.
		/// </summary>
		private bool IsInterday()
		{
			return _interval == null
				   || _interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.P1D
				   || _interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.P7D
				   || _interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.P1W
				   || _interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.P1M
				   || _interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.P3M
				   || _interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.P12M
				   || _interval == MELTANO.Data.Content.HistoricalPricing.Summaries.Interval.P1Y;
		}

		/// <summary>
		/// Clears every request setting, the target cell, the stream references and the five
		/// callback events. _localTimezones, _historicalResponse and WorksheetUpdateCb are kept.
		/// </summary>
		private void Reset()
		{
			_requestMode.Clear();
			_displayMode.Clear();

			_fields = null;
			_interval = null;
			_startDate = null;
			_endDate = null;
			_maxCount = null;
			_pinStart = null;
			_adjustments = null;
			_sessions = null;
			_timestampLabel = null;
			_eventTypes = null;
			_cell = null;

			_eventsStream = null;
			_summariesStream = null;

			// Unsubscribe to all events
			InsertCb = null;
			UpdateCb = null;
			StatusCb = null;
			CloseCb = null;
			ErrorCb = null;
		}

		/// <summary>
		/// log an error message and return a COM exception
		/// </summary>
		private static COMException DefineCOMException(string err)
		{
			// Returns the exception rather than throwing it, so callers write throw
			// DefineCOMException(...) and the error is logged once.
			logger.Error(err);
			return new COMException(err);
		}

		/// <summary>
		/// This overload keeps the original exception as the inner exception and logs it with the
		/// message.
		/// </summary>
		private COMException DefineCOMException(Exception ex, string err)
		{
			logger.Error(ex, err);
			return new COMException(err, ex);
		}
		#endregion
	}
}
