/*
 * Checks how WorkspaceSession and WorkspaceProcessMonitor find and use the desktop proxy.
 * StandInProxy starts the server as a child process that writes its HTTP port to PortFile, then
 * polls that file until a port shows up. UseProxyPort writes a user config naming that port and
 * points LD_LIB_CONFIG_FILE at it, so a session created afterwards connects there. The static
 * constructor sets WORKSPACE_PROXY_FILE before any test runs, and Dispose removes the per-process
 * folder holding the port file and config after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.ComLibrary;
using Xunit;

namespace MELTANO.Net48.Tests
{
    public class WorkspaceSessionTests : IDisposable
    {
        // Read once per process by WorkspaceConfig.Init, so it is set before the first WorkspaceSession.
        private static readonly string PortFile = Path.Combine(Path.GetTempPath(), "meltano-net48-tests-" + Process.GetCurrentProcess().Id, ".portInUse");

        static WorkspaceSessionTests()
        {
            // ComJobsFixture sets this same path, so whichever runs first, the value read is the
            // same.
            Environment.SetEnvironmentVariable("WORKSPACE_PROXY_FILE", PortFile);
        }

        public void Dispose()
        {
            if (Directory.Exists(Path.GetDirectoryName(PortFile)))
            {
                Directory.Delete(Path.GetDirectoryName(PortFile), true);
            }
        }

        /// <summary>
        /// The stand-in server in its Workspace proxy role, run as a child process (Mono cannot host it); its
        /// HTTP port is the one it writes to the port file.
        /// </summary>
        private sealed class StandInProxy : IDisposable
        {
            private readonly Process process;

            public StandInProxy()
            {
                string dll = typeof(WorkspaceSessionTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StandInServer").Value;
                process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --http-port 0 --https-port -1 --port-file \"{PortFile}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // Polls every 100 ms for about 20 seconds; Port stays 0 while the file is missing
                // or not yet a parseable integer.
                for (int i = 0; i < 200 && Port == 0; i++)
                {
                    Thread.Sleep(100);
                    Port = File.Exists(PortFile) && int.TryParse(File.ReadAllText(PortFile).Trim(), out int port) ? port : 0;
                }
                // The child is killed before the assertion throws, because a throwing constructor
                // leaves no object for using to dispose, and the process would keep running.
                if (Port == 0)
                {
                    process.Kill();
                }
                Assert.NotEqual(0, Port);
            }

            public int Port { get; }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                // Deleting the file keeps the next StandInProxy from reading this server's old
                // port before its own server writes the new one.
                File.Delete(PortFile);
            }
        }

        /// <summary>
        /// The desktop session takes the proxy port and the app key from the user config.
        /// </summary>
        private static void UseProxyPort(int port)
        {
            string config = Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(PortFile)).FullName, "meltano-data.config.json");
            File.WriteAllText(config, "{\"sessions\":{\"desktop\":{\"default\":\"workspace\",\"workspace\":{\"app-key\":\"standin-app-key\",\"ports\":[" + port + "]}}}}");
            Environment.SetEnvironmentVariable("LD_LIB_CONFIG_FILE", config);
        }

        [Fact]
        public void OpenSessionThroughTheProxyRaisesStateAndEvents()
        {
            using (var proxy = new StandInProxy())
            {
                UseProxyPort(proxy.Port);
                var session = new WorkspaceSession();
                var states = new List<string>();
                var events = new List<EventCodeEnum>();
                session.StateCb += states.Add;
                session.EventCb += (code, message) => events.Add(code);

                session.OpenSession();
                Assert.True(session.IsSessionActive);
                session.CloseSession();

                Assert.False(session.IsSessionActive);
                // Each state message is reduced to its second word without a trailing period; a
                // message whose second word is "Opened." yields "Opened".
                Assert.Equal(new[] { "Pending", "Opened", "Closed" }, states.Select(s => s.Split(' ')[1].TrimEnd('.')));
                Assert.Equal(EventCodeEnum.SessionAuthenticationSuccess, Assert.Single(events));
            }
        }

        [Fact]
        public void OpenSessionWithoutProxyStaysInactive()
        {
            // Binding to port 0 and stopping at once yields a port with nothing listening, so the
            // session's connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            UseProxyPort(closedPort);
            var session = new WorkspaceSession();
            var events = new List<EventCodeEnum>();
            session.EventCb += (code, message) => events.Add(code);

            session.OpenSession();

            Assert.False(session.IsSessionActive);
            Assert.Equal(EventCodeEnum.SessionAuthenticationFailed, Assert.Single(events));
        }

        [Fact]
        public async Task ProcessMonitorFindsTheProxyThroughThePortFile()
        {
            // Init runs first so the port-file path is read before the monitor uses it, since no
            // session in this test would read it.
            WorkspaceConfig.Init();
            using (new StandInProxy())
            {
                Assert.True(await new WorkspaceProcessMonitor().IsProxyRunning(3));
            }
        }
    }
}
