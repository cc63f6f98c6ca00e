using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELTANO.Tests.Core
{
    /// <summary>
    /// Joining the "Core" collection makes xUnit pass the constructor the single CoreStandIn shared
    /// with the other core test classes.
    /// </summary>
    [Collection("Core")]
    public class DesktopSessionTests
    {
        private readonly CoreStandIn _proxy;

        public DesktopSessionTests(CoreStandIn proxy) => _proxy = proxy;

        /// <summary>A local port nobody listens on.</summary>
        private static int DeadPort()
        {
            // Port 0 lets the operating system choose a free loopback port; stopping the listener
            // straight away releases it, so connecting there is normally refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task OpensThroughProxy_RequestsAndStreams_ThenCloses()
        {
            var states = new List<Session.State>();
            var events = new List<Session.EventCode>();
            var session = DesktopSession.Definition().AppKey("standin-app-key").Port(_proxy.Server.HttpPort).GetSession();
            // Handlers are attached before OpenAsync so that the Pending state and the
            // authentication event are recorded too.
            session.OnState((s, msg, _) => states.Add(s));
            session.OnEvent((e, msg, _) => events.Add(e));

            Assert.Equal(Session.State.Opened, await session.OpenAsync());
            Assert.Contains(Session.EventCode.SessionAuthenticationSuccess, events);

            var response = await EndpointRequest.Definition("/data/pricing/snapshots/v1/")
                .QueryParameter("universe", "IBM.N").QueryParameter("fields", "BID").GetDataAsync(session);
            Assert.True(response.IsSuccess);
            Assert.Equal("IBM.N", (string)response.Data.Raw[0]["Key"]["Name"]);

            // The TaskCompletionSource turns the first refresh callback into something awaitable;
            // TrySetResult ignores any later refresh instead of throwing.
            var refreshed = new TaskCompletionSource<JObject>();
            var stream = OMMStream.Definition("MSFT.O").Fields("BID", "ASK").GetStream(session);
            stream.OnRefresh((item, msg, _) => refreshed.TrySetResult(msg));
            Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Opened, await stream.OpenAsync());
            // WaitAsync caps the wait at 10 s, so a refresh that never arrives fails the test
            // instead of hanging it.
            Assert.NotNull((await refreshed.Task.WaitAsync(System.TimeSpan.FromSeconds(10)))["Fields"]["ASK"]);
            stream.Close();

            Assert.True(await session.CloseAsync());
            Assert.Equal(new[] { Session.State.Pending, Session.State.Opened, Session.State.Closed }, states);
        }

        [Fact]
        public async Task ProxyDown_EndsClosedWithEvent()
        {
            var events = new List<Session.EventCode>();
            var session = DesktopSession.Definition().AppKey("standin-app-key").Port(DeadPort()).GetSession();
            session.OnEvent((e, msg, _) => events.Add(e));

            // With nothing listening, the open never reaches Opened: it raises exactly one event,
            // authentication failed, and the session accepts no data requests.
            Assert.Equal(Session.State.Closed, await session.OpenAsync());
            Assert.Equal(new[] { Session.EventCode.SessionAuthenticationFailed }, events);
            Assert.False(session.SupportsDataRequests);
        }

        [Fact]
        public async Task HandshakeRefused_EndsClosed()
        {
            var session = DesktopSession.Definition().AppKey("unknown-key").Port(_proxy.Server.HttpPort).GetSession();

            Assert.Equal(Session.State.Closed, await session.OpenAsync());
            Assert.Equal(Session.EventCode.SessionAuthenticationFailed, session.LastEventCode);
            // The refused handshake leaves the HTTP status in the last event message, here 401 for
            // the unknown app key.
            Assert.Equal(401, (int)((JObject)session.LastEventMessage)["HttpStatus"]["HTTPStatusCode"]);
        }

        [Fact]
        public async Task ConfiguredPorts_FallBackToTheOneThatAnswers()
        {
            var config = JObject.Parse($@"{{ ""sessions"": {{ ""desktop"": {{ ""default"": ""workspace"", ""workspace"": {{
                ""app-key"": ""standin-app-key"", ""ports"": [ {DeadPort()}, {_proxy.Server.HttpPort} ] }} }} }} }}");
            var session = (DesktopSessionCore)DesktopSession.Definition(config).GetSession();

            Assert.Equal(Session.State.Opened, await session.OpenAsync());
            // The cast gives access to ProxyPort, which shows that the second configured port is
            // the one the session settled on.
            Assert.Equal(_proxy.Server.HttpPort, session.ProxyPort);
            await session.CloseAsync();
        }
    }
}
