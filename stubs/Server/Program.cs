// Stand-in for the data platform server and for the Workspace desktop app's local proxy: the process
// entry and the in-process start used by tests. Binds 127.0.0.1 only.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MELTANO.StandIn.Server
{
    /// <summary>
    /// Start options. Port 0 picks a free port; a negative HTTPS port leaves HTTPS (wss://) off.
    /// </summary>
    public sealed class StandInOptions
    {
        public int HttpPort { get; set; } = 9000;
        public int HttpsPort { get; set; } = 9443;
        /// <summary>Folder of the data files; default: the "data" folder beside the assembly.</summary>
        public string DataDir { get; set; }
        /// <summary>PFX for the HTTPS port; default: found under stubs/Server/certs (see make-cert.sh).</summary>
        public string PfxPath { get; set; }
        /// <summary>When set, the HTTP port is written there (Workspace ".portInUse") and removed on stop.</summary>
        public string PortFile { get; set; }
        public LogLevel LogLevel { get; set; } = LogLevel.Warning;
    }

    /// <summary>
    /// A running stand-in server. Dispose (or StopAsync) stops it and removes the port file.
    /// </summary>
    public sealed class StandInServer : IAsyncDisposable, IDisposable
    {
        private readonly WebApplication _app;

        private StandInServer(WebApplication app, ServerState state)
        {
            _app = app;
            State = state;
        }

        public ServerState State { get; }
        public int HttpPort => State.HttpPort;
        public int HttpsPort => State.HttpsPort;
        public string HttpUrl => $"http://127.0.0.1:{HttpPort}";
        public string HttpsUrl => HttpsPort > 0 ? $"https://localhost:{HttpsPort}" : null;

        public static Task<StandInServer> StartAsync(int httpPort, int httpsPort, string dataDir = null, string portFile = null)
        {
            return StartAsync(new StandInOptions { HttpPort = httpPort, HttpsPort = httpsPort, DataDir = dataDir, PortFile = portFile });
        }

        public static async Task<StandInServer> StartAsync(StandInOptions options)
        {
            var dataDir = options.DataDir ?? Path.Combine(AppContext.BaseDirectory, "data");
            if (!Directory.Exists(dataDir))
            {
                throw new DirectoryNotFoundException($"Stand-in data folder not found: {dataDir}");
            }

            X509Certificate2 cert = null;
            if (options.HttpsPort >= 0)
            {
                var pfx = options.PfxPath ?? FindPfx();
                if (pfx == null || !File.Exists(pfx))
                {
                    throw new FileNotFoundException(
                        "HTTPS certificate (certs/localhost.pfx) not found. Run stubs/Server/make-cert.sh first, " +
                        "or start with a negative HTTPS port (--https-port -1) to leave wss:// off.", pfx ?? "certs/localhost.pfx");
                }
                cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, "");
            }

            var state = new ServerState(dataDir);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(options.LogLevel);
            builder.Services.AddSingleton(state);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, options.HttpPort, l => l.Protocols = HttpProtocols.Http1);
                if (cert != null)
                {
                    k.Listen(IPAddress.Loopback, options.HttpsPort, l =>
                    {
                        l.Protocols = HttpProtocols.Http1;
                        l.UseHttps(cert);
                    });
                }
            });

            var app = builder.Build();
            app.UseWebSockets();
            Proxy.UseDataPath(app);
            app.UseRouting();

            // Endpoint groups: one line each.
            Auth.Map(app);
            Discovery.Map(app);
            WebSocketEndpoint.Map(app);
            OmmWebSocket.Map(app);
            ChainRecords.Map(app); // after OmmWebSocket: wraps its MarketPrice domain
            PricingSnapshots.Map(app);
            SearchEndpoint.Map(app);
            Proxy.Map(app);
            Ipa.Map(app);
            RdpWebSocket.Map(app);
            DataGrid.Map(app);
            Esg.Map(app);
            News.Map(app);
            Historical.Map(app); // after OmmWebSocket: wraps its MarketPrice domain
            QueueSubscriptions.Map(app); // with its cloud credentials and SQS calls

            await app.StartAsync().ConfigureAwait(false);

            var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            state.HttpPort = addresses.Where(a => a.StartsWith("http:")).Select(a => new Uri(a).Port).First();
            state.HttpsPort = addresses.Where(a => a.StartsWith("https:")).Select(a => new Uri(a).Port).DefaultIfEmpty(-1).First();
            state.Market.Start();

            if (options.PortFile != null)
            {
                state.PortFile = options.PortFile;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.PortFile)));
                File.WriteAllText(options.PortFile, state.HttpPort + Environment.NewLine);
            }

            return new StandInServer(app, state);
        }

        /// <summary>
        /// The ".portInUse" file the Workspace app writes: env WORKSPACE_PROXY_FILE, else the
        /// per-platform location the COM library looks in.
        /// </summary>
        public static string DefaultPortFile()
        {
            var env = Environment.GetEnvironmentVariable("WORKSPACE_PROXY_FILE");
            if (env != null)
            {
                return env;
            }
            if (OperatingSystem.IsMacOS())
            {
                return Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/Application Support/Data API Proxy/.portInUse");
            }
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Refinitiv/Data API Proxy/.portInUse");
            }
            return Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config/Data API Proxy/.portInUse");
        }

        private static string FindPfx()
        {
            var projectDir = typeof(StandInServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "StandInProjectDir")?.Value;
            foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory(), projectDir }.Where(d => d != null))
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    foreach (var rel in new[] { "certs/localhost.pfx", "stubs/Server/certs/localhost.pfx" })
                    {
                        var path = Path.Combine(dir.FullName, rel);
                        if (File.Exists(path))
                        {
                            return path;
                        }
                    }
                }
            }
            return null;
        }

        public async Task StopAsync()
        {
            State.Market.Stop();
            await _app.StopAsync().ConfigureAwait(false);
            await _app.DisposeAsync().ConfigureAwait(false);
            if (State.PortFile != null && File.Exists(State.PortFile))
            {
                File.Delete(State.PortFile);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            StopAsync().GetAwaiter().GetResult();
        }
    }

    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/Server -- [--http-port 9000] [--https-port 9443] [--data DIR]
        ///     [--pfx FILE] [--port-file [FILE]] [--verbose]
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var options = new StandInOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
                switch (args[i])
                {
                    case "--http-port": options.HttpPort = int.Parse(Next()); break;
                    case "--https-port": options.HttpsPort = int.Parse(Next()); break;
                    case "--data": options.DataDir = Next(); break;
                    case "--pfx": options.PfxPath = Next(); break;
                    case "--port-file":
                        options.PortFile = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : StandInServer.DefaultPortFile();
                        break;
                    case "--verbose": options.LogLevel = LogLevel.Information; break;
                    default:
                        Console.Error.WriteLine($"Unknown argument: {args[i]}");
                        return 2;
                }
            }

            StandInServer server;
            try
            {
                server = await StandInServer.StartAsync(options).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            Console.WriteLine($"Stand-in server: {server.HttpUrl} (ws://127.0.0.1:{server.HttpPort}/WebSocket)" +
                (server.HttpsPort > 0 ? $", {server.HttpsUrl} (wss://localhost:{server.HttpsPort}/WebSocket)" : ", HTTPS off") +
                (server.State.PortFile != null ? $", port file {server.State.PortFile}" : ""));
            Console.WriteLine("Press Ctrl+C to stop.");

            // Ctrl+C and SIGTERM stop the server the ordinary way, so the port file is removed.
            var done = new TaskCompletionSource();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.TrySetResult(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.TrySetResult(); });
            await done.Task.ConfigureAwait(false);
            await server.StopAsync().ConfigureAwait(false);
            return 0;
        }
    }
}
