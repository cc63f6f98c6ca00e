/*
 * Exercises historical pricing against the fixture's session: interday and intraday summaries,
 * tick events, count and date windows with PinStart, error rows for unknown codes, and streams
 * that blend live trades into the last bar. Three helpers carry the checks. Bar turns one data row
 * into a field-name object, Next waits on the queue that the stream callbacks fill, and TradingDay
 * feeds a single metadata stanza to TradingSessions. Times are checked relative to At1442, the
 * minute of the newest one-minute bar the stream test receives.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using MELTANO.Tests.Core;
using Xunit;
using static MELTANO.Data.Delivery.Stream.Stream;

namespace MELTANO.Tests.HistoricalPricing
{
    public class HistoricalPricingTests : IClassFixture<SessionStandIn>
    {
        /// <summary>
        /// Upper bound on how long Next waits for each stream event before the test fails.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        private static readonly DateTime At1442 = new DateTime(2025, 1, 10, 14, 42, 0, DateTimeKind.Utc);
        private readonly ISession _session;

        public HistoricalPricingTests(SessionStandIn standIn)
        {
            _session = standIn.Session;
        }

        /// <summary>Row `index` of the first record as {field: value}.</summary>
        private static JObject Bar(IDataSet data, int index = 0)
        {
            // Only the first record is read. Fields and Data share column order, so field i names
            // value i of the chosen row.
            var record = data.Records[0];
            return new JObject(record.Fields.Select((f, i) => new JProperty((string)f["name"], record.Data[index][i])));
        }

        private static (string Kind, IDataSet Data) Next(BlockingCollection<(string Kind, IDataSet Data)> events)
        {
            // TryTake blocks until an event arrives or Wait passes. On timeout the assert fails
            // with its message instead of hanging the test.
            Assert.True(events.TryTake(out var e, Wait), "no stream event in time");
            return e;
        }

        /// <summary>The trading day a time is summarized into, under one trading-session stanza of the metadata.</summary>
        private static DateTime? TradingDay(string stanza, DateTime at)
        {
            // The stanza is wrapped in a one-element array, the second argument is null and the
            // instrument metadata is empty, so only the stanza decides the day. The success flag
            // is ignored and the out value is returned as is; the midnight case reads a non-null
            // day as a time that could be placed.
            new TradingSessions(new JArray(JObject.Parse(stanza)), null, new InstrumentMeta()).TrySummarizeTimestamp(at, out DateTime? day);
            return day;
        }

        [Fact]
        public void TradingSessions_SummarizeIntoTheTradingDayOfTheRolloverOrSession()
        {
            var rollover = "{summarizationModel: 0, rolloverTime: '0 17:00'}";
            // With the rollover at 17:00, 10:00 stays on its calendar day, while 18:00 is past the
            // rollover and counts into the next day.
            Assert.Equal(new DateTime(2025, 1, 10), TradingDay(rollover, new DateTime(2025, 1, 10, 10, 0, 0)));
            Assert.Equal(new DateTime(2025, 1, 11), TradingDay(rollover, new DateTime(2025, 1, 10, 18, 0, 0)));
            // A rollover at midnight of the day before is hour 24 counted back, a valid time.
            Assert.NotNull(TradingDay("{summarizationModel: 0, rolloverTime: '-0 00:00'}", new DateTime(2025, 1, 10, 10, 0, 0)));
            // A Sunday session traded for Friday goes back two days, not forward five nor back five.
            var sundayForFriday = "{summarizationModel: 1, sessions: [{isOvernight: false, trades: [5, null, null, null, null, null, null]}]}";
            Assert.Equal(new DateTime(2025, 1, 10), TradingDay(sundayForFriday, new DateTime(2025, 1, 12, 10, 0, 0)));
        }

        [Fact]
        public void Summaries_Interday_GivesDailyBarsNewestFirst_WithTheInstrumentColumn()
        {
            // Count(3) asks for three daily bars, which come back newest first.
            var response = Summaries.Definition("IBM.N").Interval(Summaries.Interval.P1D).Count(3).GetData(_session);

            Assert.True(response.IsSuccess);
            var record = response.Data.Records.Single();
            Assert.Equal("IBM.N", record.Universe.Instrument);
            // The Instrument column is put in front of the server fields, which moves DATE to
            // index 1 of every row.
            Assert.Equal(new[] { "Instrument", "DATE", "OPEN_PRC", "HIGH_1", "LOW_1", "TRDPRC_1", "NUM_MOVES", "ACVOL_UNS" }, record.Fields.Select(f => (string)f["name"]));
            Assert.Equal(new[] { "2025-01-10", "2025-01-09", "2025-01-08" }, record.Data.Select(r => (string)r[1]));
            // The last day is summarized from its 18 trades (4000 shares, first 185.42, last 185.65).
            Assert.Equal(new object[] { "IBM.N", "2025-01-10", 185.42, 185.66, 185.38, 185.65, 18L, 4000L }, record.Data[0].Select(v => ((JValue)v).Value));
        }

        [Fact]
        public async Task Summaries_IntradayInterval_GivesBarsOfItsMinutes()
        {
            // Fields limits the bar columns to the two named ones. They still come after
            // Instrument and DATE_TIME, the time column that an intraday interval uses instead of
            // DATE.
            var response = await Summaries.Definition("IBM.N").Interval(Summaries.Interval.PT5M).Fields("TRDPRC_1", "NUM_MOVES").GetDataAsync(_session);

            Assert.True(response.IsSuccess);
            Assert.Equal(new[] { "Instrument", "DATE_TIME", "TRDPRC_1", "NUM_MOVES" }, response.Data.Records[0].Fields.Select(f => (string)f["name"]));
            // Five-minute bars start five minutes apart: At1442 minus 2, 7 and 12 minutes gives
            // 14:40, 14:35 and 14:30.
            Assert.Equal(new[] { At1442.AddMinutes(-2), At1442.AddMinutes(-7), At1442.AddMinutes(-12) }, response.Data.Records[0].Data.Select(r => (DateTime)r[1]));
            Assert.Equal(new[] { 185.65, 4 }, new[] { (double)Bar(response.Data)["TRDPRC_1"], (double)Bar(response.Data)["NUM_MOVES"] });
        }

        [Fact]
        public void CountAndDateRange_KeepTheNewestBarsOfTheWindow_OrTheOldestWithPinStart()
        {
            // A local function, so each call builds a fresh definition. The window runs from
            // At1442 minus 9 (14:33) to 14:40, both ends included, which makes eight one-minute
            // bars; Count(3) keeps three of them.
            ISummariesDefinition Window() => Summaries.Definition("IBM.N").Interval(Summaries.Interval.PT1M)
                .Start(At1442.AddMinutes(-9)).End("2025-01-10T14:40:00Z").Count(3);

            var newest = Window().GetData(_session).Data.Records[0].Data.Select(r => (DateTime)r[1]);
            var oldest = Window().PinStart(true).GetData(_session).Data.Records[0].Data.Select(r => (DateTime)r[1]);

            // Without PinStart the three newest bars are kept (14:40, 14:39, 14:38). With it the
            // three oldest are kept (14:35, 14:34, 14:33), still listed newest first.
            Assert.Equal(new[] { At1442.AddMinutes(-2), At1442.AddMinutes(-3), At1442.AddMinutes(-4) }, newest);
            Assert.Equal(new[] { At1442.AddMinutes(-7), At1442.AddMinutes(-8), At1442.AddMinutes(-9) }, oldest);
        }

        [Fact]
        public void UnknownInstrument_IsAnErrorRow_BesideTheOthersData()
        {
            // No Count is set, so the known code returns every daily bar the data holds, which is
            // four.
            var response = Summaries.Definition("VOD.L", "NOSUCH.X").Interval(Summaries.Interval.P1D).GetData(_session);

            Assert.True(response.IsSuccess);
            // The unknown code still gets a record of its own, with no rows, so each code asked
            // for has exactly one record.
            Assert.Equal(4, response.Data.Records.Single(r => r.Universe.Instrument == "VOD.L").Data.Count);
            Assert.Empty(response.Data.Records.Single(r => r.Universe.Instrument == "NOSUCH.X").Data);
            var error = Assert.Single(response.Data.Errors);
            // The error names the failing code under Universe and carries a status code, while the
            // response as a whole still succeeds.
            Assert.Equal("NOSUCH.X", (string)error["Universe"][0]["Instrument"]);
            Assert.Equal("TS.Universe.NotFound", (string)error["Status"]["code"]);
        }

        [Fact]
        public void Events_GivesTicksOfTheAskedTypesNewestFirst()
        {
            // Trade and Quote ticks are merged into one list, and Count(3) keeps the three newest
            // across both types.
            var response = Events.Definition("IBM.N").EventTypes(Events.EventType.Trade, Events.EventType.Quote).Count(3).GetData(_session);

            Assert.True(response.IsSuccess);
            Assert.Equal(new[] { "Instrument", "DATE_TIME", "EVENT_TYPE", "RTL", "TRDPRC_1", "TRDVOL_1", "BID", "ASK" }, response.Data.Records[0].Fields.Select(f => (string)f["name"]));
            // Rows are compared as type:RTL pairs, with RTL falling from the newest tick.
            Assert.Equal(new[] { "trade:1024", "trade:1023", "quote:1022" }, response.Data.Records[0].Data.Select(r => $"{r[2]}:{r[3]}"));
            // Row 2 is the quote, the only one of the three with an ASK value.
            Assert.Equal(185.64, (double)Bar(response.Data, 2)["ASK"]);
        }

        [Fact]
        public void SingleEvent_GivesTheLatestEventOfTheWindow()
        {
            // End bounds the window, so the single event is the newest quote at or before 14:35,
            // not the newest quote overall.
            var response = SingleEvent.Definition("IBM.N").EventTypes(Events.EventType.Quote).End("2025-01-10T14:35:00Z").GetData(_session);

            var quote = Bar(response.Data);
            Assert.Single(response.Data.Records[0].Data);
            Assert.Equal(1008, (int)quote["RTL"]);
            Assert.Equal(185.36, (double)quote["BID"]);
        }

        [Fact]
        public async Task SummariesStream_BlendsLiveTradesIntoTheLastBar_AndRollsANewBarAtTheIntervalEnd()
        {
            var events = new BlockingCollection<(string Kind, IDataSet Data)>();
            // Every callback pushes into the same queue, so events are checked in delivery order.
            // Errors are queued too, so an error shows up as an unexpected Kind rather than as a
            // timeout.
            using var stream = Summaries.Definition("IBM.N").Interval(Summaries.Interval.PT1M).GetStream(_session)
                .OnInsert((data, s) => events.Add(("insert", data)))
                .OnUpdate((data, s) => events.Add(("update", data)))
                .OnError((error, s) => events.Add(("error " + error, null)));

            // With no End set, the stream stays Opened, unlike the test below whose window ends in
            // the past.
            Assert.Equal(State.Opened, await stream.OpenAsync());

            // The first event is the history insert, and its newest bar is the 14:42 one.
            var history = Next(events);
            Assert.Equal(("insert", At1442), (history.Kind, (DateTime)Bar(history.Data)["DATE_TIME"]));
            // The refresh repeats trade 1024, which the 14:42 bar already holds (2 trades, 300): only
            // the live trade at 14:42:50 (185.70, 300) is added to it.
            var update = Next(events);
            Assert.Equal("update", update.Kind);
            Assert.Equal(new[] { 185.70, 185.70, 3, 600 }, new[] { "HIGH_1", "TRDPRC_1", "NUM_MOVES", "ACVOL_UNS" }.Select(f => (double)Bar(update.Data)[f]));
            // 14:43:05 is past the 14:42 bar's end: a new bar starts from that trade alone.
            var rolled = Next(events);
            Assert.Equal(("insert", At1442.AddMinutes(1)), (rolled.Kind, (DateTime)Bar(rolled.Data)["DATE_TIME"]));
            Assert.Equal(new[] { 185.68, 185.68, 1, 100 }, new[] { "OPEN_PRC", "LOW_1", "NUM_MOVES", "ACVOL_UNS" }.Select(f => (double)Bar(rolled.Data)[f]));
            // The next two events follow the same pattern: an update of the open bar, then an
            // insert that rolls a new bar.
            Assert.Equal("update", Next(events).Kind);
            Assert.Equal("insert", Next(events).Kind);
        }

        [Fact]
        public async Task InterdayStream_StartsTodaysBarFromLiveTrades_WithoutRepeatingTheRefresh()
        {
            var events = new BlockingCollection<(string Kind, IDataSet Data)>();
            using var stream = Summaries.Definition("VOD.L").Interval(Summaries.Interval.P1D).GetStream(_session)
                .OnInsert((data, s) => events.Add(("insert", data)))
                .OnUpdate((data, s) => events.Add(("update", data)));

            Assert.Equal(State.Opened, await stream.OpenAsync());

            // The refresh insert ends with the last historical day.
            Assert.Equal("2025-01-10", (string)Bar(Next(events).Data)["DATE"]);
            // Live trade times older than 3 minutes are not trusted: the bar is today's.
            var today = Next(events);
            Assert.Equal(("insert", DateTime.UtcNow.ToString("yyyy-MM-dd")), (today.Kind, (string)Bar(today.Data)["DATE"]));
            // Today's bar begins from one live trade: open at 68.70, one move and 2500 shares.
            Assert.Equal(new[] { 68.70, 1, 2500 }, new[] { "OPEN_PRC", "NUM_MOVES", "ACVOL_UNS" }.Select(f => (double)Bar(today.Data)[f]));
            var update = Bar(Next(events).Data);
            // A second live trade raises the high to 68.74 and the move count to 2, delivered as
            // an update of today's bar rather than a new insert.
            Assert.Equal(new[] { 68.74, 2 }, new[] { "HIGH_1", "NUM_MOVES" }.Select(f => (double)update[f]));
        }

        [Fact]
        public async Task EventsStream_DeliversTheTicks_ThenOneInsertPerLiveTrade()
        {
            var events = new BlockingCollection<(string Kind, IDataSet Data)>();
            using var stream = Events.Definition("IBM.N").GetStream(_session)
                .OnInsert((data, s) => events.Add(("insert", data)))
                .OnUpdate((data, s) => events.Add(("update", data)));

            Assert.Equal(State.Opened, await stream.OpenAsync());

            // The refresh insert carries the history, whose newest tick has RTL 1024.
            Assert.Equal(1024, (int)Bar(Next(events).Data)["RTL"]);
            foreach (var (rtl, price) in new[] { (1025, 185.70), (1026, 185.68) })
            {
                var tick = Next(events);
                // Each live trade arrives as its own insert carrying the next RTL, never as an
                // update of an earlier tick.
                Assert.Equal(("insert", rtl, price, "trade"), (tick.Kind, (int)Bar(tick.Data)["RTL"], (double)Bar(tick.Data)["TRDPRC_1"], (string)Bar(tick.Data)["EVENT_TYPE"]));
            }
        }

        [Fact]
        public async Task Stream_EndingInThePast_DeliversTheHistoryOnce_AndDoesNotOpen()
        {
            var inserts = new BlockingCollection<IDataSet>();
            using var stream = Summaries.Definition("IBM.N").Interval(Summaries.Interval.PT10M).End("2025-01-10T14:35:00Z").GetStream(_session)
                .OnInsert((data, s) => inserts.Add(data));

            // End lies in the past, so OpenAsync hands over the history and reports Closed instead
            // of Opened.
            Assert.Equal(State.Closed, await stream.OpenAsync());

            // Exactly one insert arrives. With ten-minute bars and an end of 14:35, the only bar
            // in range is the one starting at 14:30.
            Assert.Equal(new[] { At1442.AddMinutes(-12) }, Assert.Single(inserts).Records[0].Data.Select(r => (DateTime)r[1]));
        }
    }
}
