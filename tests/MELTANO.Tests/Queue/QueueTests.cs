using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Queue;
using Newtonsoft.Json.Linq;
using MELTANO.StandIn.Server;
using MELTANO.Tests.Core;
using Xunit;

namespace MELTANO.Tests.Queue
{
    public class QueueTests : IClassFixture<SessionStandIn>
    {
        private readonly ISession _session;
        private readonly List<JObject> _errors = new List<JObject>();
        private readonly IQueueManager _manager;

        public QueueTests(SessionStandIn standIn)
        {
            _session = standIn.Session;
            // The manager is bound to the fixture's session, and its error callback keeps only the
            // error object and discards the second argument.
            _manager = MELTANO.Data.Delivery.Queue.Queue.Definition(QueueSubscriptions.Url).CreateQueueManager()
                .Session(_session).OnError((e, m) => _errors.Add(e));
        }

        /// <summary>
        /// Wraps a news-code query in the filter shape that queue creation takes.
        /// </summary>
        private static JObject Filter(string query) => new JObject { ["filter"] = new JObject { ["type"] = "newscode", ["value"] = query } };

        /// <summary>
        /// Reads the first headline text from the raw message payload and is used to check message
        /// order.
        /// </summary>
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
            // The callback stops polling itself after the third message, so the wait below ends
            // only once three messages have arrived.
            var polling = subscriber.MessagePollingInterval(1).StartPollingAsync((r, s) =>
            {
                polled.Add(Title(r));
                if (polled.Count == 3)
                {
                    s.StopPolling();
                }
            });
            Assert.True(await polling.WaitAsync(System.TimeSpan.FromSeconds(30)));
            // The polled headlines must follow the single read above in delivery order.
            Assert.Equal(new[] { "IBM warns of weak consulting demand in Europe", "IBM and Microsoft join open AI tooling group", "IBM to hold investor day in March" }, polled);

            Assert.True(await _manager.DeleteQueueAsync(queue));
            // After deletion the queue is no longer known to the manager.
            Assert.Null(_manager.GetQueue(queue.SubscriptionID));
            Assert.Empty(_errors);
        }

        [Fact]
        public void Queue_NothingMatches_ReadGivesNoMessageAndDeleteAllEmptiesTheList()
        {
            // A query that matches nothing still creates a queue.
            var queue = _manager.CreateQueue(Filter("L:xx"));
            var response = MELTANO.Data.Delivery.Queue.Queue.Definition().CreateAWSSubscriber(queue).GetNextMessage(1);

            // An empty read counts as a success with no message, not as an error.
            Assert.True(response.IsSuccess);
            Assert.False(response.IsMessageAvailable);
            Assert.True(_manager.DeleteAllQueues());
            Assert.Empty(_manager.GetAllQueues());
        }

        [Fact]
        public void Queue_UnsupportedTransport_IsRefused()
        {
            var queue = _manager.CreateQueue(new JObject { ["transport"] = new JObject { ["transportType"] = "AZURE-SB" } });

            // The unsupported transport type gives null rather than an exception, and the refusal
            // is reported once through OnError.
            Assert.Null(queue);
            Assert.Equal(400, (int)_errors.Single().SelectToken("Details.HTTPStatusCode"));
        }
    }
}
