/*
 * COM-visible entry point that starts the desktop application, waits for its local proxy and opens
 * a desktop session. The session's state and event callbacks are passed on to COM clients through
 * the EventCb and StateCb events. Constructing it runs WorkspaceConfig.Init, which the other
 * classes here rely on for their configuration. OpenSession launches the executable and blocks
 * until WorkspaceProcessMonitor reports the proxy running, gives up or times out. It then opens
 * the session whatever the outcome, and open failures are logged rather than thrown, so callers
 * check IsSessionActive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using meltano.vba.net48.Session;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using static MELTANO.Data.Content.SearchService.Search;
using ProtocolType = System.Net.Sockets.ProtocolType;

namespace MELTANO.ComLibrary
{
    [ComVisible(true)]
    [Guid("78EADB8B-E77C-4B63-87DD-3D1A1ED890E5")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(meltano.vba.net48.Session.IWorkspaceSessionEvents))]
    public class WorkspaceSession : IWorkspaceSession
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until OpenSession reaches GetSession, so CloseSession and IsSessionActive treat
        /// null as no session.
        /// </summary>
        private IDesktopSession _desktopSession;
        private readonly Version _version;

        #region Public Methods

        public WorkspaceSession()
        {
            WorkspaceConfig.Init();

            Assembly assembly = Assembly.GetExecutingAssembly();
            // VersionMajor and VersionMinor report this assembly's version, not the desktop
            // application's.
            _version = assembly.GetName().Version;
        }

        public void OpenSession()
        {
            // The launch result is not checked, so a missing executable, an early exit or a
            // timeout still lead on to the session attempt below.
            LaunchWorkspace().GetAwaiter().GetResult();

            try
            {
                logger.Info("Attempt to connect to Workspace...");

                _desktopSession = DesktopSession.Definition().GetSession();

                // Handlers are attached before Open so that callbacks raised while opening reach
                // COM clients. With no client subscribed the events are null and only the logging
                // happens.
                _desktopSession.OnState((state, msg, s) =>
                {
                    logger.Info($"State: {state}. {msg}");
                    StateCb?.Invoke($"State: {state}. {msg}");
                });

                _desktopSession.OnEvent((eventCode, msg, s) =>
                {
                    logger.Info($"Event: {eventCode}. {msg}");
                    EventCb?.Invoke(ConvertToEventCodeEnum(eventCode), $"Event: {eventCode}. {msg}");
                });

                logger.Debug("Opening Workspace Session...");
                _desktopSession.Open();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to establish Workspace Session");
            }
        }

        public void CloseSession()
        {
            _desktopSession?.Close();

            logger.Debug("Closed Workspace Session");
        }

        /// <summary>
        /// False before any session exists, and for every state other than Opened.
        /// </summary>
        public bool IsSessionActive => _desktopSession?.OpenState == MELTANO.Data.Core.Session.State.Opened;
        public int VersionMajor => _version.Major;
        public int VersionMinor => _version.Minor;

        #endregion

        #region Private Methods

        /// <summary>
        /// Starts the executable with a silent-start argument in its own directory, then waits up
        /// to 90 seconds for the proxy. Any exception, including a faulted monitor task, is logged
        /// and yields false.
        /// </summary>
        private async Task<bool> LaunchWorkspace()
        {
            string workspaceExecutable = null;

            try
            {
                WorkspaceProcessMonitor monitor = new WorkspaceProcessMonitor();

                workspaceExecutable = Path.Combine(monitor.ExecutableDirectory, monitor.ExecutableName);

                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName =workspaceExecutable,
                    Arguments = $"refinitiv://silentstart",
                    WorkingDirectory = monitor.ExecutableDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                Process process = Process.Start(info);

                process.EnableRaisingEvents = true;
                // If the launched process exits, monitoring stops at its next check and the wait
                // returns false instead of running on to the timeout.
                process.Exited += (send, args) =>
                {
                    monitor.CancelMonitoring = true;
                };

                // required to empty StandardOut and StandardErr streams, otherwise the app hangs
                Task.Run(async () =>
                {
                    using (StreamReader outputStream = new StreamReader(process.StandardOutput.BaseStream))
                    using (StreamReader errorStream = new StreamReader(process.StandardError.BaseStream))
                    {
                        await Task.WhenAll(outputStream.ReadToEndAsync(), errorStream.ReadToEndAsync());
                    }
                });

                logger.Info("Determine if Workspace is running...");

                return await monitor.IsProxyRunning(90);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Failed to launch Workspace: {workspaceExecutable}. Ignoring. Attempting to establishing a Workspace session...");
            }

            return false;
        }

        /// <summary>
        /// Maps library event codes to the COM enum by name; any code without a case here becomes
        /// None.
        /// </summary>
        private EventCodeEnum ConvertToEventCodeEnum(MELTANO.Data.Core.Session.EventCode eventCode)
        {
            switch (eventCode)
            {
                case MELTANO.Data.Core.Session.EventCode.StreamConnected:
                    return EventCodeEnum.StreamConnected;
                case MELTANO.Data.Core.Session.EventCode.StreamDisconnected:
                    return EventCodeEnum.StreamDisconnected;
                case MELTANO.Data.Core.Session.EventCode.SessionAuthenticationSuccess:
                    return EventCodeEnum.SessionAuthenticationSuccess;
                case MELTANO.Data.Core.Session.EventCode.SessionAuthenticationFailed:
                    return EventCodeEnum.SessionAuthenticationFailed;
                case MELTANO.Data.Core.Session.EventCode.StreamAuthenticationSuccess:
                    return EventCodeEnum.StreamAuthenticationSuccess;
                case MELTANO.Data.Core.Session.EventCode.StreamAuthenticationFailed:
                    return EventCodeEnum.StreamAuthenticationFailed;
                case MELTANO.Data.Core.Session.EventCode.StreamDiscoveryFailed:
                    return EventCodeEnum.StreamDiscoveryFailed;
            }

            return EventCodeEnum.None;
        }

        #endregion

        #region Public events

        /// <summary>
        /// COM clients receive these through IWorkspaceSessionEvents, whose members are matched to
        /// the events by name, so renaming EventCb or StateCb breaks delivery.
        /// </summary>
        public delegate void WSEventHandler(EventCodeEnum eventCode, string message);
        public event WSEventHandler EventCb;

        public delegate void WSStateHandler(string message);
        public event WSStateHandler StateCb;

        #endregion
    }
}
