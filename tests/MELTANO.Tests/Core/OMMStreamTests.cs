using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELTANO.Tests.Core
{
    [Collection("Core")]
    public class OMMStreamTests
    {
        /// <summary>
        /// Upper bound for every spin-wait on updates; if it passes, the SpinUntil result is false
        /// and the assertion fails.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        private readonly CoreStandIn _standIn;
        /// <summary>
        /// Callbacks can run off the test thread, so the collections are concurrent: refreshes and
        /// statuses keep the latest message per item, and updates keep only item names in arrival
        /// order.
        /// </summary>
        private readonly ConcurrentDictionary<string, JObject> _refreshes = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentDictionary<string, JObject> _statuses = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentQueue<string> _updates = new ConcurrentQueue<string>();
        /// <summary>
        /// Changed only through Interlocked.Increment, because the complete callback may run on
        /// another thread.
        /// </summary>
        private int _completed;

        public OMMStreamTests(CoreStandIn standIn)
        {
            _standIn = standIn;
        }

        private IOMMItemStream Stream(ISession session, IOMMStreamDefinition definition)
        {
            // Each On… call returns the stream, so the chain yields the same stream with all four
            // handlers attached.
            return definition.GetStream(session)
                .OnRefresh((item, msg, s) => _refreshes[item] = msg)
                .OnUpdate((item, msg, s) => _updates.Enqueue(item))
                .OnStatus((item, msg, s) => _statuses[item] = msg)
                .OnComplete(s => Interlocked.Increment(ref _completed));
        }

        /// <summary>A session on the stand-in's plain port as a deployed host, logged in as a DACS user.</summary>
        private IPlatformSession Deployed()
        {
            // "standin-bare" carries only a base URL; Host sends the session straight to the plain
            // port, and the DACS user, position and application ID take the place of the OAuth
            // credentials the entry lacks.
            var session = PlatformSession.Definition("standin-bare", _standIn.Config())
                .Host($"127.0.0.1:{_standIn.Server.HttpPort}")
                .DacsUserName("standin-user").DacsPosition("127.0.0.1/net").DacsApplicationID("256")
                .GetSession();
            Assert.Equal(Session.State.Opened, session.Open());
            return session;
        }

        [Fact]
        public async Task Stream_OverTheDiscoveredWss_GivesRefreshUpdateStatusAndComplete()
        {
            if (!_standIn.HasWss)
            {
                return; // no trusted certificate (stubs/Server/make-cert.sh), so discovery offers no wss://
            }
            using var session = PlatformSession.Definition("standin", _standIn.Config()).GetSession();
            Assert.Equal(Session.State.Opened, session.Open());
            using var stream = Stream(session, OMMStream.Definition("IBM.N", "MSFT.O", "NOSUCH.X").Fields("DSPLY_NAME", "BID", "ASK"));

            Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Opened, await stream.OpenAsync());

            // The assertions expect OpenAsync to return only after the complete callback has fired
            // once, so the refreshes and the NotFound status can be read without waiting.
            Assert.Equal(1, _completed);
            Assert.Equal("IBM CORP", (string)_refreshes["IBM.N"]["Fields"]["DSPLY_NAME"]);
            // Field names are sorted before comparing, so the order in which the message lists
            // them does not matter.
            Assert.Equal(new[] { "ASK", "BID", "DSPLY_NAME" }, ((JObject)_refreshes["MSFT.O"]["Fields"]).Properties().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("NotFound", (string)_statuses["NOSUCH.X"]["State"]["Code"]);
            // Updates come after the refreshes, so they are awaited separately.
            Assert.True(SpinWait.SpinUntil(() => !_updates.IsEmpty, Wait));
            await stream.CloseAsync();
            Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Closed, stream.OpenState);
        }

        [Fact]
        public void Stream_OverADeployedHost_OpensWithoutCloudCredentials()
        {
            using var session = Deployed();
            using var stream = Stream(session, OMMStream.Definition("VOD.L").Fields("DSPLY_NAME"));

            // A deployed session offers no data requests, yet streaming still opens.
            Assert.False(session.SupportsDataRequests);
            Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Opened, stream.Open());
            Assert.Equal("VODAFONE GROUP", (string)_refreshes["VOD.L"]["Fields"]["DSPLY_NAME"]);
            stream.Close();
            Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Closed, stream.OpenState);
        }

        [Fact]
        public void BatchRequest_GivesEachItemItsOwnStreamId()
        {
            using var session = Deployed();
            using var stream = Stream(session, OMMStream.Definition("IBM.N", "MSFT.O", "TRI.N", "NOSUCH.X"));

            stream.Open();

            // Three refreshes and one status each carry an ID; four distinct values show that no
            // two items in the batch share a stream ID.
            var ids = new[] { "IBM.N", "MSFT.O", "TRI.N" }.Select(i => (int)_refreshes[i]["ID"]).Append((int)_statuses["NOSUCH.X"]["ID"]);
            Assert.Equal(4, ids.Distinct().Count());
        }

        [Fact]
        public async Task ClosingSomeItems_KeepsTheOthersStreaming()
        {
            using var session = Deployed();
            using var stream = Stream(session, OMMStream.Definition("IBM.N", "MSFT.O"));
            await stream.OpenAsync();

            // Closing only IBM.N leaves the stream Opened; the queue is cleared afterwards so that
            // IBM.N updates from before the close do not count, and waiting for two MSFT.O updates
            // gives IBM.N time to show up if it were still live.
            await stream.CloseAsync(new[] { "IBM.N" });
            Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Opened, stream.OpenState);
            _updates.Clear();
            Assert.True(SpinWait.SpinUntil(() => _updates.Count(i => i == "MSFT.O") >= 2, Wait));
            Assert.DoesNotContain("IBM.N", _updates);

            await stream.CloseAsync();
            Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Closed, stream.OpenState);
        }

        [Fact]
        public async Task AsyncUpdateCallbackThatFails_DoesNotStopLaterMessages()
        {
            using var session = Deployed();
            int updates = 0;
            // The first update returns a faulted task; the count reaching 3 shows that the failure
            // did not stop delivery of later updates.
            using var stream = OMMStream.Definition("MSFT.O").GetStream(session)
                .OnUpdateAsync((item, msg, s) => Interlocked.Increment(ref updates) == 1
                    ? Task.FromException(new InvalidOperationException("application callback failed"))
                    : Task.CompletedTask);
            await stream.OpenAsync();

            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref updates) >= 3, Wait));
        }

        [Fact]
        public async Task NonStreamingDefinition_GivesASnapshotWithoutUpdates()
        {
            using var session = Deployed();
            using var stream = Stream(session, OMMStream.Definition("IBM.N").Streaming(false));

            await stream.OpenAsync();
            // The fixed 2 s pause gives a streaming item time to send updates, so the empty queue
            // afterwards shows that none arrived.
            await Task.Delay(TimeSpan.FromSeconds(2));

            Assert.Equal("NonStreaming", (string)_refreshes["IBM.N"]["State"]["Stream"]);
            Assert.Empty(_updates);
        }
    }
}
