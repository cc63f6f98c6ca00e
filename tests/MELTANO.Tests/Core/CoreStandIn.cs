using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.StandIn.Server;
using Newtonsoft.Json.Linq;
using Xunit;

// Session.DefaultSession is global and every platform session replaces it, so test classes run one
// after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELTANO.Tests.Core
{
    /// <summary>
    /// The stand-in server for the core tests, with wss:// when make-cert.sh's certificate exists and
    /// is trusted here, and the user config of stubs/Server pointed at it. Its data is a copy whose
    /// assertion client gets 4 s tokens, so the assertion grant's refresh is seen within a test.
    /// </summary>
    public class CoreStandIn : IAsyncLifetime
    {
        public static string ServerDir([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "../../../stubs/Server"));

        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "meltano-core-" + Guid.NewGuid().ToString("N"));
        private readonly bool _https;

        public CoreStandIn()
        {
        }

        /// <summary>The stand-in on stubs/Server/data itself, wss:// on or off.</summary>
        protected CoreStandIn(bool https)
        {
            _dataDir = null;
            _https = https;
        }

        public StandInServer Server { get; private set; }

        public bool HasWss => Server.HttpsPort > 0;

        public virtual async Task InitializeAsync()
        {
            var pfx = Path.Combine(ServerDir(), "certs/localhost.pfx");
            if (_dataDir == null)
            {
                Server = await StandInServer.StartAsync(new StandInOptions { HttpPort = 0, HttpsPort = _https ? 0 : -1, DataDir = Path.Combine(ServerDir(), "data"), PfxPath = pfx });
                return;
            }
            Directory.CreateDirectory(_dataDir);
            foreach (var file in Directory.GetFiles(Path.Combine(ServerDir(), "data")))
            {
                File.Copy(file, Path.Combine(_dataDir, Path.GetFileName(file)));
            }
            var clients = JObject.Parse(File.ReadAllText(Path.Combine(_dataDir, "clients.json")));
            clients["assertion-clients"][0]["expires_in"] = 4;
            File.WriteAllText(Path.Combine(_dataDir, "clients.json"), clients.ToString());

            Server = await StandInServer.StartAsync(new StandInOptions { HttpPort = 0, HttpsPort = IsTrusted(pfx) ? 0 : -1, DataDir = _dataDir, PfxPath = pfx });
        }

        public virtual async Task DisposeAsync()
        {
            await Server.DisposeAsync();
            if (_dataDir != null)
            {
                Directory.Delete(_dataDir, true);
            }
        }

        private static bool IsTrusted(string pfx)
        {
            if (!File.Exists(pfx))
            {
                return false;
            }
            using var cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, "");
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(cert);
        }

        /// <summary>
        /// stubs/Server/meltano-data.config.json on this server's port, with "sessions.default" set,
        /// plus "standin-short" (client with 4 s tokens), "standin-refused" (wrong secret) and "standin-bare"
        /// (base-url only, for a grant given in code).
        /// </summary>
        public JObject Config(string defaultSession = "platform.standin")
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(ServerDir(), "meltano-data.config.json")));
            var platform = (JObject)config["sessions"]["platform"];
            platform["standin-short"] = ClientCredentials("standin-short-client", "short-secret");
            platform["standin-refused"] = ClientCredentials("standin-client", "not-the-secret");
            platform["standin-bare"] = new JObject { ["base-url"] = "" };
            foreach (var session in platform.Properties().Select(p => p.Value).OfType<JObject>())
            {
                if (session["base-url"] != null)
                {
                    session["base-url"] = Server.HttpUrl;
                }
                if (session.SelectToken("ads-credentials.host") != null)
                {
                    session["ads-credentials"]["host"] = $"127.0.0.1:{Server.HttpPort}";
                }
                if (session.SelectToken("rdp-credentials.client-assertion") is JObject assertion)
                {
                    assertion["jwk-filename"] = Path.Combine(ServerDir(), "data/client-assertion.private.jwk.json");
                }
            }
            config["sessions"]["default"] = defaultSession;
            return config;
        }

        private JObject ClientCredentials(string id, string secret) => new JObject
        {
            ["base-url"] = "",
            ["rdp-credentials"] = new JObject { ["client-credentials"] = new JObject { ["client-id"] = id, ["client-secret"] = secret } }
        };
    }

    /// <summary>
    /// The stand-in server (HTTP and wss://) and one open platform session against it, for a test class
    /// through IClassFixture.
    /// </summary>
    public class SessionStandIn : CoreStandIn
    {
        private readonly JObject _apis;

        public SessionStandIn() : this(true)
        {
        }

        protected SessionStandIn(bool https, JObject apis = null) : base(https)
        {
            _apis = apis;
        }

        public ISession Session { get; private set; }

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            var credentials = new JObject { ["client-credentials"] = new JObject { ["client-id"] = "standin-client", ["client-secret"] = "standin-secret" } };
            var rdp = new JObject { ["base-url"] = Server.HttpUrl, ["rdp-credentials"] = credentials };
            if (_apis != null)
            {
                rdp["apis"] = _apis;
            }
            var config = new JObject { ["sessions"] = new JObject { ["platform"] = new JObject { ["default"] = "rdp", ["rdp"] = rdp } } };
            Session = PlatformSession.Definition(config).GetSession();
            Assert.Equal(MELTANO.Data.Core.Session.State.Opened, await Session.OpenAsync());
        }

        public override async Task DisposeAsync()
        {
            Session?.Dispose();
            await base.DisposeAsync();
        }
    }

    /// <summary>The stand-in server (HTTP only) and one open platform session against it.</summary>
    public sealed class HttpStandIn : SessionStandIn
    {
        public HttpStandIn() : base(false)
        {
        }
    }

    /// <summary>The stand-in server (HTTP only) and one open platform session whose data grid retries after 20 ms.</summary>
    public sealed class DataStandIn : SessionStandIn
    {
        public DataStandIn() : base(false, new JObject { ["data"] = new JObject { ["datagrid"] = new JObject { ["async_retry_time_in_ms"] = 20 } } })
        {
        }
    }

    [CollectionDefinition("Core")]
    public class CoreCollection : ICollectionFixture<CoreStandIn>
    {
    }
}
