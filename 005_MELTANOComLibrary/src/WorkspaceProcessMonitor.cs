/*
 * Waits for the local desktop proxy to come up by polling on a dedicated thread. Each poll reads
 * the port file named by WorkspaceConfig and opens a TCP connection to the first port on
 * 127.0.0.1. It then sends an HTTP GET to the status path, and a success status completes the
 * returned task with true. The loop ends with false on timeout or when CancelMonitoring is set.
 * Cancel interrupts the thread at its next wait, which faults the task.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace MELTANO.ComLibrary
{
    /// <summary>
    /// Class used to launch Workspace and establish health check to test if port is active
    /// </summary>
    internal class WorkspaceProcessMonitor : IWorkspaceProcessMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used when the caller asks for less than 3 seconds, e.g. 0 or a negative value.
        /// </summary>
        private static readonly int DEFAULT_TIMEOUT_IN_SECONDS = 90;

        /// <summary>
        /// Read once at construction, so a monitor keeps the path that was current when it was
        /// created.
        /// </summary>
        private readonly FileInfo proxyFile = new FileInfo(WorkspaceConfig.ProxyFile);
        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Replaced by every IsProxyRunning call, so Cancel only reaches the most recent thread.
        /// </summary>
        private Thread operationThread;
        
        /// <summary>
        /// Checked before each poll, so setting it ends the loop within one check and one 3-second
        /// sleep.
        /// </summary>
        public bool CancelMonitoring { get; set; }

        public string ExecutableDirectory => WorkspaceConfig.ExecutableDirectory;
        public string ExecutableName => WorkspaceConfig.ExecutableName;

        /// <summary>
        /// Cancel port monitor. Public method implementing IWorkspaceProcessMonitor Interface
        /// </summary>
        public void Cancel()
        {
            if (operationThread is not null && operationThread.IsAlive)
            {
                operationThread.Interrupt();
            }
        }

        /// <summary>
        /// Start monitoring to determine if Workspace desktop proxy is running. Public method implementing IWorkspaceProcessMonitor Interface
        /// </summary>
        /// <param name="timeoutInSeconds">number of seconds to abort proxy operation</param>
        /// <returns>Does the Workspace desktop proxy responding within specified timeout</returns>
        public Task<bool> IsProxyRunning(int timeoutInSeconds)
        {
            // With 90 seconds the loop runs for up to 90000 ms and polls every 3 seconds, so there
            // are about 30 checks at most.
            int effectiveTimeout = timeoutInSeconds < 3 ? DEFAULT_TIMEOUT_IN_SECONDS : timeoutInSeconds;
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            operationThread = new Thread(() =>
            {
                long timeoutTime = effectiveTimeout * 1000;
                long startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                while (!CancelMonitoring && DateTimeOffset.Now.ToUnixTimeMilliseconds() - startTime < timeoutTime)
                {
                    try
                    {
                        // Blocks this thread on the async check. Any exception, including the
                        // interrupt raised by Cancel, goes to the handler below.
                        if (CheckProxyIsAvailable().Result)
                        {
                            tcs.SetResult(true);

                            logger.Info("Monitoring completed. Successfully detected the desktop Proxy is running.");
                            return;
                        }

                        Thread.Sleep(3000);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Workspace monitoring interrupted. Exiting");
                        // Sets the interrupt flag on this thread again just before it returns.
                        Thread.CurrentThread.Interrupt();

                        // The task carries a new exception that holds only the original message.
                        tcs.SetException(new Exception(ex.Message));
                        return;
                    }
                }

                if (CancelMonitoring)
                {
                    logger.Warn("Login cancelled by user. Exiting.");
                }
                else
                {
                    logger.Warn("Workspace monitoring timed out. Exiting");
                }

                tcs.TrySetResult(false);
            });

            operationThread.Start();

            return tcs.Task;
        }

        private async Task<bool> CheckProxyIsAvailable()
        {
            // FileInfo caches its state, so Refresh lets the next poll see a file created in the
            // meantime.
            if (!proxyFile.Exists)
            {
                proxyFile.Refresh();

                logger.Debug(() => $"Proxy file: {proxyFile.FullName} not yet available");

                return false;
            }

            // Each line must be an integer. A non-numeric or blank line throws FormatException,
            // which is not caught here and ends monitoring through the loop's handler.
            int[] ports = File.ReadAllLines(proxyFile.FullName).Select(t => Convert.ToInt32(t)).ToArray();

            if (ports.Length == 0)
            {
                logger.Debug(() => $"Proxy file: {proxyFile.FullName} is empty. No port found");

                return false;
            }

            logger.Debug(() => $"Found port {string.Join(",", ports)} in file: {proxyFile.FullName}");
            // Only the first listed port is probed.
            int serverPort = ports[0];

            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
                {
                    await socket.ConnectAsync("127.0.0.1", serverPort);
                    logger.Debug(() => $"Found server at port: {serverPort}");

                    bool success = await IsProxyValid(serverPort);

                    if (success)
                    {
                        logger.Debug($"Successfully communicated with proxy");
                    }
                    else
                    {
                        logger.Debug($"Failed to communicate with server");
                    }

                    socket.Close();

                    return success;
                }
            }
            catch (SocketException ex)
            {
                // A refused or failed connection counts as not running yet, so polling goes on;
                // other errors, such as a failed HTTP request, propagate.
                logger.Debug(() => $"Proxy server at port: {serverPort} not running. {ex.Message}. Retrying...");

                return false;
            }
        }
        private async Task<bool> IsProxyValid(int port)
        {
            UriBuilder builder = new UriBuilder
            {
                Scheme = "http",
                Host = "127.0.0.1",
                Path = WorkspaceConfig.StatusPath,
                Port = port
            };

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
            HttpResponseMessage response = await _httpClient.SendAsync(request);

            return response.IsSuccessStatusCode;
        }
    }
}
