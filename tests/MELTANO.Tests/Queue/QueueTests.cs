using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Queue;
using MELTANO.StandIn.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELTANO.Tests.Queue
{
    /// <summary>The stand-in server (HTTP and HTTPS for the queue) and one open platform session against it.</summary>
    public sealed class QueueStandIn : IAsyncLifetime
    {
        public StandInServer Server { get; private set; }
        public ISession Session { get; private set; }
        private static string ServerDir([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "../../../stubs/Server"));

        public async Task InitializeAsync()
        {
            Server = await StandInServer.StartAsync(new StandInOptions
            {
                HttpPort = 0,
                HttpsPort = 0,
                DataDir = Path.Combine(ServerDir(), "data"),
                PfxPath = Path.Combine(ServerDir(), "certs/localhost.pfx")
            });
            var credentials = new JObject { ["client-credentials"] = new JObject { ["client-id"] = "standin-client", ["client-secret"] = "standin-secret" } };
            var config = new JObject
            {
                ["sessions"] = new JObject
                {
                    ["platform"] = new JObject { ["default"] = "rdp", ["rdp"] = new JObject { ["base-url"] = Server.HttpUrl, ["rdp-credentials"] = credentials } }
                }
            };
            Session = PlatformSession.Definition(config).GetSession();
            Assert.Equal(MELTANO.Data.Core.Session.State.Opened, await Session.OpenAsync());
        }

        public async Task DisposeAsync()
        {
            Session?.Dispose();
            await Server.DisposeAsync();
        }
    }

    public class QueueTests : IClassFixture<QueueStandIn>
    {
        private readonly ISession _session;
        private readonly List<JObject> _errors = new List<JObject>();
        private readonly IQueueManager _manager;

        public QueueTests(QueueStandIn standIn)
        {
            _session = standIn.Session;
            _manager = MELTANO.Data.Delivery.Queue.Queue.Definition(QueueSubscriptions.Url).CreateQueueManager()
                .Session(_session).OnError((e, m) => _errors.Add(e));
        }

        private static JObject Filter(string query) => new JObject { ["filter"] = new JObject { ["type"] = "newscode", ["value"] = query } };

        private static string Title(IQueueResponse r) => (string)r.Data.Raw.SelectToken("payload.newsItem.contentMeta.headline[0].$");

        [Fact]
        public async Task Queue_CreateReadInOrderAndDelete()
        {
            var queue = await _manager.CreateQueueAsync(Filter("R:IBM.N"));
            Assert.Equal(queue.SubscriptionID, _manager.GetQueue(queue.SubscriptionID).SubscriptionID);
            var subscriber = MELTANO.Data.Delivery.Queue.Queue.Definition().CreateAWSSubscriber(queue);

            var first = subscriber.GetNextMessage(5);
            Assert.True(first.IsMessageAvailable);
            Assert.Equal("IBM raises full-year software growth outlook", Title(first));

            var polled = new List<string>();
            var polling = subscriber.MessagePollingInterval(1).StartPollingAsync((r, s) =>
            {
                polled.Add(Title(r));
                if (polled.Count == 3)
                {
                    s.StopPolling();
                }
            });
            Assert.True(await polling.WaitAsync(System.TimeSpan.FromSeconds(30)));
            Assert.Equal(new[] { "IBM warns of weak consulting demand in Europe", "IBM and Microsoft join open AI tooling group", "IBM to hold investor day in March" }, polled);

            Assert.True(await _manager.DeleteQueueAsync(queue));
            Assert.Null(_manager.GetQueue(queue.SubscriptionID));
            Assert.Empty(_errors);
        }

        [Fact]
        public void Queue_NothingMatches_ReadGivesNoMessageAndDeleteAllEmptiesTheList()
        {
            var queue = _manager.CreateQueue(Filter("L:xx"));
            var response = MELTANO.Data.Delivery.Queue.Queue.Definition().CreateAWSSubscriber(queue).GetNextMessage(1);

            Assert.True(response.IsSuccess);
            Assert.False(response.IsMessageAvailable);
            Assert.True(_manager.DeleteAllQueues());
            Assert.Empty(_manager.GetAllQueues());
        }

        [Fact]
        public void Queue_UnsupportedTransport_IsRefused()
        {
            var queue = _manager.CreateQueue(new JObject { ["transport"] = new JObject { ["transportType"] = "AZURE-SB" } });

            Assert.Null(queue);
            Assert.Equal(400, (int)_errors.Single().SelectToken("Details.HTTPStatusCode"));
        }
    }
}
