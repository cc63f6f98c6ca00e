/*
 * Exercises pricing snapshots, pricing streams, chain snapshots and chain streams against one
 * session that xUnit shares across the class through a class fixture. Each test builds a
 * definition, fetches it with GetData or opens it with GetStream on that session, then checks
 * responses, cache contents, callback order and open states. Stream tests collect callback output
 * in thread-safe collections or wait on events, because updates arrive asynchronously, and every
 * wait is capped by the same timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MELTANO.Data.Content.Pricing;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using MELTANO.Tests.Core;
using Xunit;
using static MELTANO.Data.Delivery.Stream.Stream;

namespace MELTANO.Tests.PricingAndChains
{
    public class PricingTests : IClassFixture<SessionStandIn>
    {
        /// <summary>
        /// Upper bound for every wait on asynchronous callbacks, so a test fails after 15 seconds
        /// rather than hanging when nothing arrives.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        private readonly ISession _session;

        /// <summary>
        /// xUnit builds the fixture once for the class and hands it to each test instance, so every
        /// test reuses the same session.
        /// </summary>
        public PricingTests(SessionStandIn standIn)
        {
            _session = standIn.Session;
        }

        [Fact]
        public void Snapshot_GivesPricesPerInstrument_AndTheStatusOfAnUnknownOne()
        {
            // A known and an unknown instrument share one request, which shows that an unknown
            // name fails on its own while the response as a whole still succeeds.
            var response = Pricing.Definition("IBM.N", "NOSUCH.X").Fields("DSPLY_NAME", "BID", "ASK").GetData(_session);

            Assert.True(response.IsSuccess);
            var ibm = response.Data.Prices["IBM.N"];
            Assert.True(ibm.IsSuccess);
            // The returned record keeps the field order given to Fields, so the order is compared
            // as well as the names.
            Assert.Equal(new[] { "DSPLY_NAME", "BID", "ASK" }, ((JObject)ibm.Fields()).Properties().Select(p => p.Name));
            Assert.Equal("IBM CORP", (string)ibm["DSPLY_NAME"]);
            Assert.True((decimal)ibm["ASK"] > (decimal)ibm["BID"]);
            var unknown = response.Data.Prices["NOSUCH.X"];
            Assert.False(unknown.IsSuccess);
            Assert.Equal("NotFound", (string)unknown.Status["Code"]);
        }

        [Fact]
        public void Snapshot_AboveTheSnapshotLimit_IsSplitIntoRequestsTheServerAccepts()
        {
            // The stand-in refuses more than 100 instruments per request, as the platform does.
            var universe = Enumerable.Range(0, Pricing.SnapshotLimit + 50).Select(i => $"UNKNOWN{i}.X").Append("VOD.L").ToArray();

            var response = Pricing.Definition(universe).Fields("BID").GetData(_session);

            Assert.True(response.IsSuccess);
            // Every instrument from every split request must come back keyed by its own name, with
            // none lost or merged.
            Assert.Equal(universe.Length, response.Data.Prices.Count);
            Assert.True(response.Data.Prices["VOD.L"].IsSuccess);
            Assert.False(response.Data.Prices["UNKNOWN149.X"].IsSuccess);
        }

        [Fact]
        public void NonStreamingStream_FillsTheCacheOnce_AsTheComLibrarySnapshot()
        {
            // Streaming(false) makes Open fetch a single snapshot into the cache and end Closed
            // instead of staying open.
            var stream = Pricing.Definition("VOD.L", "NOSUCH.X").Fields("BID", "ASK").GetStream(_session).Streaming(false);

            Assert.Equal(State.Closed, stream.Open());

            var prices = stream.GetCacheSnapshot();
            // Keys are sorted before comparing because the cache's own ordering is not part of
            // what is asserted.
            Assert.Equal(new[] { "NOSUCH.X", "VOD.L" }, prices.Keys.OrderBy(k => k));
            Assert.True(prices["VOD.L"].IsSuccess);
            Assert.Equal(new[] { "BID", "ASK" }, ((JObject)prices["VOD.L"].Fields()).Properties().Select(p => p.Name));
            Assert.Equal("**The record could not be found", (string)prices["NOSUCH.X"].Status["Text"]);
            // A record that was not found carries no ID.
            Assert.Null(((PriceData)prices["NOSUCH.X"]).ID);
        }

        [Fact]
        public void Stream_RefreshesUpdates_AddsAndRemovesItemsWhileOpen_AndCloses()
        {
            // Concurrent collections are used because the callbacks can run on threads other than
            // the test's.
            var refreshed = new ConcurrentQueue<string>();
            var updated = new ConcurrentDictionary<string, bool>();
            var complete = 0;
            using var stream = Pricing.Definition("IBM.N").Fields("TRDPRC_1", "BID", "ASK").GetStream(_session)
                .OnRefresh((item, msg, s) => refreshed.Enqueue(item))
                .OnUpdate((item, msg, s) => updated[item] = true)
                .OnComplete(s => Interlocked.Increment(ref complete));

            Assert.Equal(State.Opened, stream.Open());
            // Open returns only after the initial item's refresh has arrived and the complete
            // callback has fired once.
            Assert.Equal(new[] { "IBM.N" }, refreshed);
            Assert.Equal(1, complete);

            // IBM.N is already open, so adding it again raises no second refresh and only MSFT.O
            // appears in refreshed.
            stream.AddItems("MSFT.O", "IBM.N");
            Assert.Equal(new[] { "IBM.N", "MSFT.O" }, refreshed);
            // Updates arrive on their own schedule, so the test spins until one for MSFT.O lands
            // or the timeout passes.
            Assert.True(SpinWait.SpinUntil(() => updated.ContainsKey("MSFT.O"), Wait));

            stream.RemoveItems("IBM.N");
            Assert.False(stream.ItemExists("IBM.N"));
            Assert.Equal(new[] { "MSFT.O" }, stream.GetCacheSnapshot().Keys);
            Assert.Equal(1, stream.Count());

            stream.Close();
            Assert.Equal(State.Closed, stream.OpenState);
            // After Close the cache still holds the last values, so an item can still be indexed.
            Assert.NotNull(stream["MSFT.O"]["BID"]);
        }

        [Fact]
        public void Stream_UpdateMergesIntoTheCachedFields()
        {
            // Filled only by the first update; the done.IsSet check makes later updates leave
            // these values alone.
            JObject update = null, cached = null;
            using var done = new ManualResetEventSlim();
            using var stream = Pricing.Definition("IBM.N").Fields("DSPLY_NAME", "TRDPRC_1", "BID", "ASK").GetStream(_session);
            stream.OnUpdate((item, msg, s) =>
            {
                if (!done.IsSet)
                {
                    // DeepClone takes a copy of the update's fields that does not depend on the
                    // message object after the callback returns.
                    update = (JObject)msg["Fields"].DeepClone();
                    cached = (JObject)s.GetCacheSnapshot(item)[item].Fields();
                    done.Set();
                }
            });

            stream.Open();
            Assert.True(done.Wait(Wait));

            // The update carries only the moved prices; the cache keeps the name from the refresh.
            Assert.Null(update["DSPLY_NAME"]);
            Assert.Equal("IBM CORP", (string)cached["DSPLY_NAME"]);
            foreach (var field in update.Properties())
            {
                // Each field the update carried must equal the cached value, which shows the
                // update was merged into the cached record.
                Assert.Equal(field.Value, cached[field.Name]);
            }
        }

        [Fact]
        public void Chain_Snapshot_GivesTheConstituentsWithoutSummaryLinks()
        {
            var response = Chain.Definition("0#.DJI").GetData(_session);

            Assert.True(response.IsSuccess);
            Assert.Equal("DOW JONES INDUS", response.Data.DisplayName);
            // The chain has 30 constituents, and the summary link .DJI must not be counted among
            // them.
            Assert.Equal(30, response.Data.Constituents.Count);
            Assert.Equal("AAPL.OQ", response.Data.Constituents[0]);
            Assert.DoesNotContain(".DJI", response.Data.Constituents);
        }

        [Fact]
        public void ChainStream_FollowsThePageRecords_AndSkipsTheSummaryLink()
        {
            var added = new List<int>();
            using var refreshed = new ManualResetEventSlim();
            using var stream = Chain.Definition("0#.DJI").GetStream(_session)
                .OnAdd((index, name, s) => added.Add(index))
                .OnRefreshComplete(s => refreshed.Set());

            Assert.Equal(State.Opened, stream.Open());
            Assert.True(refreshed.Wait(Wait));

            // The streamed constituents must match a fresh snapshot of the same chain, in the same
            // order.
            Assert.Equal(Chain.Definition("0#.DJI").GetData(_session).Data.Constituents, stream.Constituents);
            // OnAdd fires once per constituent, with indexes running in order from 0 to 29.
            Assert.Equal(Enumerable.Range(0, 30), added);
            Assert.Equal("DOW JONES INDUS", stream.DisplayName);
            stream.Close();
            Assert.Equal(State.Closed, stream.OpenState);

            // Reopened, the chain is built again from its first page, still without the summary link.
            refreshed.Reset();
            Assert.Equal(State.Opened, stream.Open());
            Assert.True(refreshed.Wait(Wait));
            Assert.DoesNotContain(".DJI", stream.Constituents);
            Assert.Equal(30, stream.Constituents.Count);
        }

        [Fact]
        public void ChainStream_ClosedByThePlatform_IsRequestedAgainOnReopen()
        {
            // An unknown chain is closed by the platform, so Open comes back Closed.
            using var stream = Chain.Definition("0#.NOSUCH").GetStream(_session);

            Assert.Equal(State.Closed, stream.Open());
            stream.Close();
            // Opening again after Close must send a new request rather than reuse the earlier
            // closed result; it still ends Closed.
            Assert.Equal(State.Closed, stream.Open());
        }

        [Fact]
        public void ChainStream_ConstituentsChange_IsReportedByAddRemoveAndUpdateCallbacks()
        {
            // The stand-in's 0#.MOVERS chain moves to another list of names every two market ticks,
            // behind its summary link .MOVERS.
            var versions = new[] { "IBM.N,MSFT.O,VOD.L", "IBM.N,VOD.L,TRI.N,EUR=", "MSFT.O,IBM.N,JPY=" };
            var replay = new List<string>();
            List<string> first = null, replayed = null, current = null;
            using var changed = new ManualResetEventSlim();
            using var stream = Chain.Definition("0#.MOVERS").GetStream(_session)
                .OnAdd((index, name, s) => replay.Insert(index, name))
                .OnRemove((index, name, s) => replay.RemoveAt(index))
                .OnUpdate((index, oldName, newName, s) => replay[index] = newName)
                .OnRefreshComplete(s => first = s.Constituents.ToList())
                .OnUpdateComplete(s =>
                {
                    // Only the first change is captured, so later changes cannot overwrite the
                    // lists while the assertions run.
                    if (!changed.IsSet)
                    {
                        replayed = replay.ToList();
                        current = s.Constituents.ToList();
                        changed.Set();
                    }
                });

            stream.Open();
            Assert.True(changed.Wait(Wait));

            Assert.Equal(current, replayed);
            Assert.NotEqual(first, current);
            // Both the initial and the changed lists must be one of the known versions, and they
            // must differ from each other.
            Assert.Contains(string.Join(",", first), versions);
            Assert.Contains(string.Join(",", current), versions);
        }
    }
}
