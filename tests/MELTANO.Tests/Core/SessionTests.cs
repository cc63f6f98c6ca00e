using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using NLog;
using Newtonsoft.Json.Linq;
using Xunit;
using static MELTANO.Data.Core.Session;

namespace MELTANO.Tests.Core
{
    [Collection("Core")]
    public class SessionTests
    {
        /// <summary>
        /// A path any opened session can query, used as a quick check that the current token
        /// actually serves requests.
        /// </summary>
        private const string Discovery = "/streaming/pricing/v1/";
        private readonly CoreStandIn _standIn;

        public SessionTests(CoreStandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task ClientCredentials_OpenReportsStatesAndEvents_CloseEndsClosed()
        {
            var states = new List<State>();
            var events = new List<EventCode>();
            // "standin-bare" has a base URL and no credentials, so the client-credentials grant
            // given here is what authenticates.
            using var session = PlatformSession.Definition("standin-bare", _standIn.Config())
                .OAuthGrantType(new ClientCredentials().ClientID("standin-client").ClientSecret("standin-secret"))
                .GetSession();
            // OnState returns the session, which lets OnEvent be chained onto it.
            session.OnState((state, msg, s) => states.Add(state)).OnEvent((code, msg, s) => events.Add(code));

            Assert.Equal(State.Opened, await session.OpenAsync());
            Assert.True(session.SupportsDataRequests);
            Assert.True(session.Close());

            Assert.Equal(new[] { State.Pending, State.Opened, State.Closed }, states);
            // Only the first event is pinned down; the list is not checked beyond it.
            Assert.Equal(EventCode.SessionAuthenticationSuccess, events.First());
        }

        [Fact]
        public void ClientAssertion_SignsWithTheJwkFile_AndItsTokenServesRequests()
        {
            using var session = PlatformSession.Definition("standin-bare", _standIn.Config())
                .OAuthGrantType(new ClientAssertion().ClientID("standin-jwt-client")
                    .JWKFilename(Path.Combine(CoreStandIn.ServerDir(), "data/client-assertion.private.jwk.json")))
                .GetSession();

            Assert.Equal(State.Opened, session.Open());
            Assert.True(EndpointRequest.Definition(Discovery).GetData(session).IsSuccess);
        }

        [Fact]
        public void SessionDefinition_TakesTheSessionNamedInConfig_WithItsPasswordGrant()
        {
            // Session.Definition reads "sessions.default", which Config sets to
            // "platform.standin-password". The result is a platform session that also becomes
            // DefaultSession, which GetData() with no session argument then uses.
            using var session = Session.Definition(_standIn.Config("platform.standin-password")).GetSession();

            Assert.IsAssignableFrom<IPlatformSession>(session);
            Assert.Same(session, DefaultSession);
            Assert.Equal(State.Opened, session.Open());
            Assert.True(EndpointRequest.Definition(Discovery).GetData().IsSuccess);
        }

        [Fact]
        public void RefusedSecret_ReportsAuthenticationFailed_AndTheSessionStaysClosed()
        {
            JObject failure = null;
            using var session = PlatformSession.Definition("standin-refused", _standIn.Config()).GetSession();
            // For any other event code the handler keeps the previous value, so failure ends up
            // holding the message of the last authentication-failed event.
            session.OnEvent((code, msg, s) => failure = code == EventCode.SessionAuthenticationFailed ? msg : failure);

            Assert.Equal(State.Closed, session.Open());
            Assert.Equal(401, (int)failure["HTTPStatusCode"]);
            Assert.False(session.SupportsDataRequests);
            // A request on a session that never opened throws instead of returning an unsuccessful
            // response.
            Assert.Throws<InvalidOperationException>(() => EndpointRequest.Definition(Discovery).GetData(session));
        }

        [Theory]
        [InlineData("standin-short")]       // client credentials, 4 s tokens
        [InlineData("standin-assertion")]   // client assertion, 4 s tokens in the test data
        public async Task Token_IsRefreshedBeforeItExpires(string name)
        {
            var authenticated = 0;
            using var session = PlatformSession.Definition(name, _standIn.Config()).GetSession();
            // Counts successful authentications: the open gives one, and each token refresh adds
            // another.
            session.OnEvent((code, msg, s) => authenticated += code == EventCode.SessionAuthenticationSuccess ? 1 : 0);
            Assert.Equal(State.Opened, await session.OpenAsync());

            // With 4 s tokens, 5.5 s is past one lifetime, so at least two successes together with
            // a still-Opened state show that the refresh happened without closing the session.
            await Task.Delay(TimeSpan.FromSeconds(5.5));

            Assert.True(authenticated >= 2, $"{authenticated} authentication(s)");
            Assert.Equal(State.Opened, session.OpenState);
            Assert.True((await EndpointRequest.Definition(Discovery).GetDataAsync(session)).IsSuccess);
        }

        [Fact]
        public void Log_OutputReceivesTheLibrarysEvents_FromTheSetLevel()
        {
            var received = new ConcurrentQueue<LogEventInfo>();
            // Log.Output receives every event the library lets through at the current level.
            Log.Output = (info, args) => received.Enqueue(info);
            try
            {
                Log.Level = LogLevel.Debug;
                using (var session = PlatformSession.Definition("standin", _standIn.Config()).GetSession())
                {
                    session.Open();
                }
                // At Debug, events from the library's own loggers, named under "MELTANO.Data.",
                // reach the output.
                Assert.Contains(received, e => e.Level == LogLevel.Debug && e.LoggerName.StartsWith("MELTANO.Data."));

                Log.Level = LogLevel.Warn;
                received.Clear();
                // The refused login produces warnings or errors, so something arrives even at
                // Warn, and nothing below Warn may appear.
                using (var session = PlatformSession.Definition("standin-refused", _standIn.Config()).GetSession())
                {
                    session.Open();
                }
                Assert.NotEmpty(received);
                Assert.All(received, e => Assert.True(e.Level >= LogLevel.Warn));
            }
            finally
            {
                Log.Level = LogLevel.Info;
            }
        }
    }
}
