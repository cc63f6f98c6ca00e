/*
 * Models an instrument's trading calendar from JSON metadata: a list of validity periods, each
 * holding per-day sessions, a summarization model, a rollover time and a week definition. A lookup
 * picks the last-listed period whose validity range, in milliseconds since 1970, contains the
 * time, and then delegates to it. InSession tests the exchange-shifted time against that period's
 * day sessions, filtered by a bit mask built from the requested session classes.
 * TrySummarizeTimestamp maps a timestamp to a UTC midnight date, using either the rollover time or
 * the matching day session. Start and end of week come from the period valid when the object is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;

using Newtonsoft.Json.Linq;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal class TradingSessions : ITradingSessions
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// One bit per session class, giving 1, 2 and 4 for indexes 0 to 2. Both a Sessions value
		/// and a JSON classification index into this array, so an index outside 0 to 2 throws.
		/// </summary>
		public static readonly int[] SessionMask =
		{
			1,
			1 << 1,
			1 << 2
		};

		private readonly int _sessionMask;
		private readonly int _exchangeTimeZoneOffset;
		private readonly List<ITradingSession> _tradingSessions = new List<ITradingSession>();
		private readonly DateTime _epochDate = new DateTime(1970, 1, 1);

		/// <summary>
		/// GetHashCode on DayOfWeek yields its number, with Sunday as 0, so the defaults are 1
		/// (Monday) and 5 (Friday). They stay in place when no period is valid now.
		/// </summary>
		private int _startOfWeek = DayOfWeek.Monday.GetHashCode();
		private int _endOfWeek = DayOfWeek.Friday.GetHashCode();

		public TradingSessions(JArray tradingSessions, Sessions[] sessions, IInstrumentMeta metadata)
		{
			_exchangeTimeZoneOffset = metadata.ExchangeTimeZoneOffset;
			// A null sessions array selects all classes (mask 7). An empty array leaves the mask
			// at 0, which makes InSession false for every time.
			if (null == sessions) _sessionMask = TradingSessions.SessionMask[0]
				| TradingSessions.SessionMask[1]
				| TradingSessions.SessionMask[2];
			else {
				foreach (var session in sessions) 
					_sessionMask |= TradingSessions.SessionMask[session.GetHashCode()];
			}

			// List order matters, because the lookup searches from the end and later periods win
			// where ranges overlap.
			foreach(JToken tradingSession in tradingSessions)
				_tradingSessions.Add(new TradingSession(tradingSession, _epochDate));

			// This must follow the list fill above, since it looks up a period.
			ComputeStartEndDays();
		}

		
		public bool InSession(DateTime datetime)
		{
			if (TryGetTradingSession(datetime, out ITradingSession tradingSession))
			{// convert datetime to exchange timezone value
				// The period is chosen from the unshifted time, but the day and time match uses
				// the time shifted by the offset in minutes. For example, an offset of -300 turns
				// 15:00 into 10:00.
				var exchangeDateTime = datetime.AddMinutes(_exchangeTimeZoneOffset);
				return tradingSession.InSession(exchangeDateTime, _sessionMask);
			}
			return false;
		}
		public bool TrySummarizeTimestamp(DateTime datetime, out DateTime? date)
		{
			date = null;
			// convert datetime to exchange timezone value
			if (TryGetTradingSession(datetime, out ITradingSession tradingSession) && tradingSession.TrySummarizeTimestamp(datetime.AddMinutes(_exchangeTimeZoneOffset), out date))
				return true;

			return false;
		}

		public int StartOfWeek => _startOfWeek;
		public int EndOfWeek => _endOfWeek;

		private bool TryGetTradingSession(DateTime datetime, out ITradingSession tradingSession)
		{
			// DateTime subtraction ignores Kind, so the value is taken from the clock fields as
			// given.
			long timeval = (long)(datetime - _epochDate).TotalMilliseconds;
			// Scans from the last period to the first, so the latest-listed matching period is
			// returned. An empty list yields false.
			for (int i = _tradingSessions.Count; --i >= 0;)
			{
				tradingSession = _tradingSessions[i];
				if (tradingSession.InSession(timeval))
					return true;
			}

			tradingSession = null;
			return false;
		}

		private void ComputeStartEndDays()
		{// Don't know about exchange so determine basing on current date
			// The current UTC time is shifted to the exchange zone, so the week bounds reflect the
			// period valid at construction time.
			DateTime currentDate = DateTime.UtcNow;
			currentDate = currentDate.AddMinutes(_exchangeTimeZoneOffset);
			if (TryGetTradingSession(currentDate, out ITradingSession tradingSession))
			{
				_startOfWeek = tradingSession.StartOfWeek;
				_endOfWeek = tradingSession.EndOfWeek;
			}
		}

		// TradingSession
		private sealed class TradingSession : ITradingSession
		{
			private static readonly string[] DaysOFWeek =
			{
				"SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT"
			};

			/// <summary>
			/// Without validFrom or validTo, these defaults leave the range open on that side.
			/// </summary>
			private readonly long _validFrom = 0;
			private readonly long _validTo = long.MaxValue;
			private readonly List<SessionDay> _sessions = new List<SessionDay>();
			private readonly Summarization _summarization = Summarization.Undefined;
			private readonly Rollover _rollover;
			private int _startDayOfWeek = DayOfWeek.Monday.GetHashCode();
			private int _endDayOfWeek = DayOfWeek.Friday.GetHashCode();

			/// <summary>
			/// Create TradingSession instance using deserialized json JToken.
			/// </summary>
			public TradingSession(JToken tradingSession, DateTime epoch)
			{
				// A parse error is logged and not rethrown. Fields read before the error keep
				// their values, and later ones stay at their defaults.
				try
				{
					if (tradingSession["validFrom"] is JValue validFromValue)
						_validFrom = (long)(validFromValue.ToObject<DateTime>() - epoch).TotalMilliseconds;

					if (tradingSession["validTo"] is JValue validToValue)
						_validTo = (long)(validToValue.ToObject<DateTime>() - epoch).TotalMilliseconds;

					if (tradingSession["sessions"] is JArray sessions)
					{
						foreach (var session in sessions)
							_sessions.Add(new SessionDay(session));
					}

					if (tradingSession["summarizationModel"] is JValue summarization)
					{
						// 0 selects rollover and 1 selects per-session summarization. Any other
						// value gives Undefined, which makes TrySummarizeTimestamp return false.
						switch(summarization.ToObject<int>())
						{
							case 0: 
								_summarization = Summarization.Rollover;
								break;
							case 1: 
								_summarization = Summarization.Session;
								break;
							default: 
								_summarization = Summarization.Undefined;
								break;
						}
					}

					if (tradingSession["rolloverTime"] is JValue rolloverTime)
						_rollover = new Rollover(rolloverTime.ToString());

					// Expected in a form such as "MON-FRI".
					if (tradingSession["weekSummDef"] is JValue weekSummDef)
						ComputeStartEndDays(weekSummDef.ToString());
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"Unable to parse Trading session: {tradingSession}");
				}
			}

			
			public bool InSession(long timeval)
			{
				// Both ends are inclusive.
				return timeval >= _validFrom && timeval <= _validTo;
			}

			public bool InSession(DateTime datetime, int sessionMask)
			{
				return _sessions.Exists(session => session.InSession(datetime, sessionMask));
			}

			
			public bool TrySummarizeTimestamp(DateTime datetime, out DateTime? date)
			{
				date = null;
				switch (_summarization)
				{
					case Summarization.Rollover: 
						return TrySummarizeRollover(datetime, out date);
					case Summarization.Session: 
						return TrySummarizeSession(datetime, out date);
					case Summarization.Undefined: 
					default: 
						return false;
				}
			}

			/// <summary>
			/// Builds a window from the rollover time of the previous day up to the rollover time
			/// of the day, then returns the UTC midnight date for the timestamp. For a Today
			/// rollover at 17:00, a time of 10:00 on day D falls between D-1 17:00 and D 17:00, so
			/// it yields D. A time of 18:00 on D is past the window, so it moves forward by about
			/// 1.04 days and yields D+1.
			/// </summary>
			public bool TrySummarizeRollover(DateTime datetime, out DateTime? date)
			{
				date = null;
				if (null != _rollover)
				{
					DateTime currentDateTime;
					int hour;
					switch (_rollover.Type)
					{
						case Rollover.RolloverType.Today:
							hour = _rollover.Hour;
							currentDateTime = datetime;
							break;
						case Rollover.RolloverType.Yesterday:
							// For a leading '-', the hour counts back from midnight, so Hour 7
							// gives 17:00 on the day before. Hour 0 gives 24, which is turned into
							// 00:00 of the following day.
							hour = 24 - _rollover.Hour;
							currentDateTime = datetime.AddDays(-(_rollover.Day + 1));
							if (hour == 24)
							{
								hour = 0;
								currentDateTime = currentDateTime.AddDays(1);
							}
							break;
						default:
							hour = _rollover.Hour;
							// For a Tomorrow rollover, an hour of 24 or more wraps into the next
							// day. For example, Hour 26 with Day 0 becomes 02:00 one day ahead.
							int days = _rollover.Day;
							if (_rollover.Hour >= 24)
							{
								hour -= 24;
								days++;
							}
							currentDateTime = datetime.AddDays(days);
							break;
					}


					// This DateTime constructor throws if hour falls outside 0 to 23.
					DateTime dtToday = new DateTime(
						currentDateTime.Year,
						currentDateTime.Month,
						currentDateTime.Day,
						hour, 
						_rollover.Minutes,
						_rollover.Seconds);
					// The window is half-open: it includes dtYesterday and excludes dtToday.
					var dtYesterday = dtToday.AddDays(-1);
					if (datetime >= dtYesterday && datetime < dtToday)
						date = new DateTime(datetime.Year, datetime.Month, datetime.Day, 0, 0, 0, DateTimeKind.Utc);
					else if (datetime < dtYesterday)
					{
						// A time before the window is moved back by its distance plus one day
						// before the date is taken.
						double dayDiff = Math.Abs((datetime - dtYesterday).TotalDays) + 1;
						datetime = datetime.AddDays(-dayDiff);
						date = new DateTime(datetime.Year, datetime.Month, datetime.Day, 0, 0, 0, DateTimeKind.Utc);
					}
					else if (datetime >= dtToday)
					{
						double dayDiff = Math.Abs((datetime - dtToday).TotalDays) + 1;
						datetime = datetime.AddDays(dayDiff);
						date = new DateTime(datetime.Year, datetime.Month, datetime.Day, 0, 0, 0, DateTimeKind.Utc);
					}
				}

				// The result stays null, and false is returned, when no rollover time was parsed.
				return date.HasValue;
			}

			public bool TrySummarizeSession(DateTime datetime, out DateTime? timestamp)
			{
				timestamp = null;
				// Sessions are tried in JSON order, and the first one that yields a date wins.
				foreach (SessionDay session in _sessions)
				{
					if (session.TrySummarizeTimestamp(datetime, out timestamp))
						return true;
				}
				return false;
			}

			public int StartOfWeek => _startDayOfWeek;
			public int EndOfWeek => _endDayOfWeek;

			/// <summary>
			/// Both parts must match the uppercase three-letter names exactly. An unknown name
			/// leaves its default, and a string without '-' changes nothing. Because the array
			/// starts at SUN, the index equals the DayOfWeek number.
			/// </summary>
			private void ComputeStartEndDays(string weekSummDef)
			{
				var dayOfWeek = weekSummDef.Split('-');
				// start day
				if (dayOfWeek.Length > 1)
				{
					int index = Array.IndexOf(DaysOFWeek, dayOfWeek[0]);
					if (index >= 0)
						_startDayOfWeek = index;
					// end day
					index = Array.IndexOf(DaysOFWeek, dayOfWeek[1]);
					if (index >= 0)
						_endDayOfWeek = index;
				}
			}
            #region Helper Classes

            private sealed class Rollover
			{
				public enum RolloverType
				{
					Today,
					Yesterday,
					Tomorrow
				}

				private readonly RolloverType _type;
				/// <summary>
				/// Digit groups fill Day, Hour, Minutes and Seconds in order. For example, "1
				/// 02:30:00" gives Day 1, Hour 2, Minutes 30 and Seconds 0. Missing groups stay 0
				/// and extra groups are ignored.
				/// </summary>
				private readonly int[] _time = new int[4];
				public Rollover(string rolloverTime)
				{
					if (rolloverTime?.Length > 0)
					{
						RolloverTime = rolloverTime;

						// A one-second match timeout bounds the regex.
						MatchCollection matches = new System.Text.RegularExpressions.Regex(@"\d+", System.Text.RegularExpressions.RegexOptions.Multiline, TimeSpan.FromMilliseconds(1000)).Matches(rolloverTime);
						int i = 0;
						foreach (var match in matches.Cast<Match>())
						{
							if (i < _time.Length && int.TryParse(match.Value, out int val))
								_time[i] = val;
							i++;
						}

						// A leading '-' makes the type Yesterday whatever the numbers are.
						if (rolloverTime[0] == '-')
						{
							_type = RolloverType.Yesterday;
							return;
						}

						// Otherwise the type stays Today, the default enum value. A null or empty
						// string leaves Today, all zeros and a null RolloverTime.
						if (Hour >= 24 || Day > 0)
							_type = RolloverType.Tomorrow;
					}
				}
				public string RolloverTime { get; }
				public int Day => _time[0];
				public int Hour => _time[1];
				public int Minutes => _time[2];
				public int Seconds => _time[3];
				public RolloverType Type => _type;
			}

			private sealed class SessionDay
			{
				private enum SummarizationAction
				{
					None,
					ExcludeFromInterday,
					ExcludeFromIntraday,
					ExcludeIntradayAndInterday
				}

				private readonly int _sessionMask;
				private readonly bool _isOvernight = true;
				/// <summary>
				/// Seven slots indexed by DayOfWeek number. Null means no session on that day. A
				/// value is the day number the session is summarized to, and InSession also
				/// searches these values.
				/// </summary>
				private readonly List<int?> _daysOfWeek = new List<int?>
				{
					null,
					null,
					null,
					null, 
					null,
					null,
					null
				};

				/// <summary>
				/// The start defaults to 00:00:00 and the end to 23:59:59.
				/// </summary>
				private readonly int[] _startTime = new int[3];
				private readonly int[] _endTime = new int[]
				{
					23,
					59,
					59
				};

				private readonly SummarizationAction _summarizationAction;
				/// <summary>
				/// Create SessionDay instance using deserialized json JToken.
				/// </summary>
				public SessionDay(JToken session)
				{
					try
					{
						if (session["isOvernight"] is JValue isOvernight)
							_isOvernight = isOvernight.ToObject<bool>();

						AssignTime(session["startTime"] as JArray, _startTime);
						AssignTime(session["endTime"] as JArray, _endTime);
						
						// Without a classification the mask stays 0, so this session never matches
						// InSession. An index outside 0 to 2 throws into the catch below and
						// leaves trades and the action unset.
						if (session["classification"] is JValue classificationvalue)
							_sessionMask = SessionMask[classificationvalue.ToObject<int>()];
						
						// Positions map to days from Sunday on. More than seven entries throws
						// into the catch below.
						if (session["trades"] is JArray trades)
						{
							int i = 0;
							foreach(var trade in trades)
							{
								if (trade.Type != JTokenType.Null)
									_daysOfWeek[i] = trade.ToObject<int>();
								i++;
							}
						}

						if (session["summarizationActionText"] is JValue summarizationAction)
						{
							// Matching ignores case. Unknown text leaves None.
							switch(summarizationAction.ToString().ToLower())
							{
								case "excludefrominterday":
									_summarizationAction = SessionDay.SummarizationAction.ExcludeFromInterday;
									break;
								case "excludefromintraday":
									_summarizationAction = SessionDay.SummarizationAction.ExcludeFromIntraday;
									break;
								case "excludeintradayandinterday":
									_summarizationAction = SessionDay.SummarizationAction.ExcludeIntradayAndInterday;
									break;
							}
						}
					}
					catch (Exception ex)
					{
						logger .Warn(ex, $"Issues processing session: {session}");
					}
				}

				/// <summary>
				/// An overnight session first tests the window from today's start to tomorrow's
				/// end. It then tests yesterday's start to today's end, but only if some slot's
				/// value equals today's number. For a 17:00 to 16:00 session, Tuesday 10:00 fails
				/// the first test and passes the second through Monday 17:00 to Tuesday 16:00. A
				/// non-overnight session needs today's slot set and the time inside today's start
				/// and end.
				/// </summary>
				public bool InSession(DateTime datetime, int sessionMask)
				{
					if ((_sessionMask & sessionMask) != 0)
					{
						var dateOfWeek = _daysOfWeek[(int)datetime.DayOfWeek];
						if (_isOvernight)
						{
							if (dateOfWeek != null && IsTimeInRange(datetime, 0, 1))
								return true;

							if (_daysOfWeek.IndexOf((int)datetime.DayOfWeek) < 0)
								return false;
							else
								return IsTimeInRange(datetime, -1, 0);
						}
						else
						{
							if (dateOfWeek == null)
								return false;
							else
								return IsTimeInRange(datetime, 0, 0);
						}
					}
					return false;
				}


				public bool TrySummarizeTimestamp(DateTime datetime, out DateTime? timestamp)
				{
					timestamp = null;

					switch(_summarizationAction)
					{
						// These actions keep the session out of interday summarization, so no date
						// is produced.
						case SessionDay.SummarizationAction.ExcludeFromInterday: 
						case SessionDay.SummarizationAction.ExcludeIntradayAndInterday:
							return false;
						default: break;
					}

					for (int dayOfWeek = 0; dayOfWeek < _daysOfWeek.Count; dayOfWeek++)
					{
						var dayVal = _daysOfWeek[dayOfWeek];
						if (dayVal != null)
						{
							// Moves to the same time on the given day of the same Sunday-based
							// week. For example, Wednesday (3) with dayOfWeek 1 moves back two
							// days.
							DateTime currentDateTime = datetime.AddDays(  -((int)datetime.DayOfWeek - dayOfWeek));
							DateTime startDT = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, _startTime[0], _startTime[1], _startTime[2]);
							DateTime endDT = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, _endTime[0], _endTime[1], _endTime[2]);
							if (_isOvernight)
								endDT = endDT.AddDays(1);

							if (datetime >= startDT && datetime < endDT)
							{
								var days = AdjustedDays(dayOfWeek, (int) dayVal);
								if (days != 0)
									startDT = startDT.AddDays(days);

								timestamp = new DateTime(startDT.Year, startDT.Month, startDT.Day, 0, 0, 0, DateTimeKind.Utc);
								return true;
							}
						}
					}
					return false;
				}

				/// <summary>
				/// Picks the nearer direction to the target day, going forward when that is at most
				/// three days. Friday (5) to Monday (1) gives +3, Sunday (0) to Friday (5) gives
				/// -2, and Monday (1) to Sunday (0) gives -1.
				/// </summary>
				private static int AdjustedDays(int dayOfWeek, int dayVal)
				{
					if (dayOfWeek > dayVal)
					{
						int forward = 7 - dayOfWeek + dayVal;
						if (forward <= 3)
							return forward;
						return dayVal - dayOfWeek;
					}

					if (dayOfWeek < dayVal)
					{
						int forward = dayVal - dayOfWeek;
						if (forward <= 3)
							return forward;
						return dayVal - dayOfWeek - 7;
					}

					return 0;
				}

				/// <summary>
				/// The offsets shift start and end by whole days. Time values that DateTime rejects
				/// are logged and give false.
				/// </summary>
				private bool IsTimeInRange(DateTime datetime, int startDayRange, int endDayRange)
				{
                    try
                    {
						DateTime startDT = new DateTime(datetime.Year, datetime.Month, datetime.Day, _startTime[0], _startTime[1], _startTime[2]);
						startDT = startDT.AddDays(startDayRange);
						DateTime endDT = new DateTime(datetime.Year, datetime.Month, datetime.Day, _endTime[0], _endTime[1], _endTime[2]);
						endDT = endDT.AddDays(endDayRange);

						return (datetime >= startDT && datetime < endDT);
					}
					catch(Exception ex)
					{
						logger.Error(ex, "Failed to determine datetime value");
						return false;
					}
				}

				/// <summary>
				/// Fewer than three entries leave the defaults unchanged, and entries after the
				/// third are ignored.
				/// </summary>
				private static void AssignTime(JArray values, int[] time)
				{
					if (null != values)
					{
						var jArray = values;

						if (jArray .Count >= 3)
						{
							time[0] = jArray[0].ToObject<int>();
							time[1] = jArray[1].ToObject<int>();
							time[2] = jArray[2].ToObject<int>();
						}
					}
				}

                #endregion
            }

			private enum Summarization
			{
				Rollover,
				Session,
				Undefined
			}
        }
	}
}
