/*
 * Keeps a platform session's tokens alive with two timers. After a successful authentication,
 * ReportSessionAuthenticatedEvent arms RefreshTimer at 90% of TokenExpiryInSecs, and each tick
 * calls the grant's RefreshTokenAsync, optionally refreshes the stream token and reports the
 * session as Opened. If the grant returns false, the refresh timer stops and GrantTimer retries
 * full authorization every TokenRetryInSecs. When AuthorizeAsync succeeds, GrantTimer stops and
 * the refresh timer is re-armed. TokenExpiryInSecs must be set before
 * ReportSessionAuthenticatedEvent runs, or the refresh timer stays stopped.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Text;

namespace MELTANO.Data.Core
{
    internal sealed class GrantRefresh : IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read only by DefineTokenRefreshTimer; a value of zero or less leaves RefreshTimer
        /// stopped.
        /// </summary>
        public double TokenExpiryInSecs;

        /// <summary>
        /// The normal refresh interval in milliseconds, kept so the refresh handler can restore it
        /// after the 15 second retry interval.
        /// </summary>
        private double ActualTimerInterval;
        private Uri _authEndpoint;

        /// <summary>
        /// Both timers raise Elapsed on thread pool threads and repeat, because their AutoReset is
        /// set to true when they are configured.
        /// </summary>
        public readonly System.Timers.Timer RefreshTimer = new System.Timers.Timer();
        public readonly System.Timers.Timer GrantTimer = new System.Timers.Timer(); // The timer to gain Login (Access) Token
        private readonly HttpClient _httpClient = new HttpClient();

        private bool Disposed;

        IPlatformSession Session { get; }
        IGrant Grant { get; }

        public string AccessToken { get; set; }

        // this member denotes for how many seconds the session will try to retrieve a revoked 
        // auth token through repeated calls to a grant's Authorize() method
        private int TokenRetryInSecs { get; }


        public GrantRefresh(IGrant grant, IPlatformSession session, int refreshTokenRetryInSecs)
        {
            Grant = grant;
            Session = session;
            TokenRetryInSecs = refreshTokenRetryInSecs;

            // Handlers are attached once here, but neither timer runs until one of the Define
            // methods sets an interval and starts it.
            RefreshTimer.Elapsed += new ElapsedEventHandler(TokenRefreshTimerHandler);
            GrantTimer.Elapsed += new ElapsedEventHandler(TokenGrantTimerHandler);
        }

        internal Uri AuthEndpoint
        {
            get
            {
                if(_authEndpoint == null)
                {
                    // Built on first access and cached, so later configuration changes do not
                    // alter the endpoint.
                    _authEndpoint = new Uri(this.Session.Configuration.SessionUrl(Grant.OAuth, "token") ?? "");
                }
                return _authEndpoint;
            }
        }

        private void DefineTokenRefreshTimer()
        {

            // The 0.9 factor refreshes before expiry: for example, 300 seconds gives 270000 ms, so
            // a refresh happens every 270 seconds.
            ActualTimerInterval = 0.9 * (TokenExpiryInSecs * 1000);
            // Stopping first means a re-authentication replaces the running schedule, and a
            // non-positive interval leaves the timer stopped.
            RefreshTimer.Stop();
            if (ActualTimerInterval > 0)
            {
                RefreshTimer.Interval = ActualTimerInterval;
                RefreshTimer.AutoReset = true;
                RefreshTimer.Start();

                logger.Debug($"RDP expects a token refresh to occur every {TokenExpiryInSecs} seconds.  "
                    + $"Our session will attempt to refresh every {RefreshTimer.Interval / 1000} seconds.");
            }
        }

        /// Create a timer in milliseconds for gaining a token in case the existing one has expired
        private void DefineTokenGrantTimer(int numOfSeconds)
        {
            GrantTimer.Stop();
            // Seconds are converted to milliseconds, so for example 15 becomes 15000.
            GrantTimer.Interval = (numOfSeconds * 1000);
            GrantTimer.AutoReset = true;
            GrantTimer.Start();

            logger.Debug($"An attempt to refresh RDP tokens will occur every {numOfSeconds} seconds.");
        }

        /// <summary>
        /// The handler is async void, so every failure must be handled inside it; nothing awaits
        /// it.
        /// </summary>
        private async void TokenRefreshTimerHandler(object source, ElapsedEventArgs e)
        {
            try
            {
                logger.Debug("Refreshing access token...");

                // A false result moves recovery to GrantTimer, which runs a full authorization
                // instead of another refresh.
                if (! await Grant.RefreshTokenAsync().ConfigureAwait(false))
                {
                    Session.ReportSessionStateChange(Core.Session.State.Pending);
                    RefreshTimer.Stop();
                    DefineTokenGrantTimer(TokenRetryInSecs);
                    return;
                }

                // The stream token is refreshed only when the grant asks for it.
                if (Grant.RefreshStreamToken)
                {
                    await Session.RefreshStreamTokenAsync().ConfigureAwait(false);
                }

                // Undoes the 15 second retry interval set after a failed refresh.
                if (RefreshTimer.Interval != ActualTimerInterval)
                {
                    RefreshTimer.Interval = ActualTimerInterval;
                }

                Session.ReportSessionStateChange(Core.Session.State.Opened);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "RDP access token refresh failed");
                Session.ReportSessionEvent(Core.Session.EventCode.TokenRefreshFailed, ex.Message);
                Session.ReportSessionStateChange(Core.Session.State.Pending);
                // After a failed refresh the timer keeps running, retrying after 15 s
                // until a success restores the normal interval.
                RefreshTimer.Interval = 1000 * 15;
            }
        }

        private async void TokenGrantTimerHandler(object source, ElapsedEventArgs e)
        {
            try
            {
                logger.Debug("Refreshing all RDP tokens...");

                // Runs on every GrantTimer tick until it returns true.
                bool recovered = await Grant.AuthorizeAsync(false, default).ConfigureAwait(false);

                if (recovered)
                {
                    GrantTimer.Stop();
                    // This call re-arms RefreshTimer through DefineTokenRefreshTimer, which also
                    // clears any 15 second retry interval.
                    ReportSessionAuthenticatedEvent($"{Session.ToString()} successfully recovered");

                    // changes the session state to Open
                    Session.ReportSessionStateChange(Core.Session.State.Opened);

                    if (Grant.RefreshStreamToken)
                    {
                        await Session.RefreshStreamTokenAsync().ConfigureAwait(false);
                    }
                }
                else
                {
                    // GrantTimer keeps running, so authorization is tried again on the next tick.
                    Session.ReportSessionStateChange(Core.Session.State.Pending);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "RDP access token refresh failed");
                Session.ReportSessionEvent(Core.Session.EventCode.TokenRefreshFailed, ex.Message);
                Session.ReportSessionStateChange(Core.Session.State.Pending);
            }
        }

        // provides notifications to an app logger and notifies an app 
        // about access token and session state change
        public void ReportSessionAuthenticatedEvent(string msg)
        {
            Session.ReportSessionEvent(Core.Session.EventCode.SessionAuthenticationSuccess, msg);
            logger.Info(msg);
            // Recomputes the refresh interval from the current TokenExpiryInSecs and restarts
            // RefreshTimer.
            DefineTokenRefreshTimer();
        }

        internal void Dispose(bool disposing)
        {
            // Repeated calls do nothing. The disposing flag is not checked, so the finalizer path
            // also disposes the timers and the client.
            if (Disposed)
            {
                return;
            }

            logger.Debug("Disposing GrantRefresh");

            RefreshTimer.Stop();
            RefreshTimer.Dispose();

            GrantTimer.Stop();
            GrantTimer.Dispose();

            _httpClient.Dispose();

            Disposed = true;
        }

        ~GrantRefresh()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Disposal is already done, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// A human readable version of the GrantRefresh
        /// </summary>
        public override string ToString ()
        {
            StringBuilder sb = new StringBuilder ();
            sb.AppendLine ("GrantRefresh {");
            // Only the token expiry appears in the text; no token values are written out.
            sb.AppendLine ($"\t\tToken Expiry in Secs: {TokenExpiryInSecs}");
            sb.Append ("\t}");

            return sb.ToString ();
        }


    }

}
