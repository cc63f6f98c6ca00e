/*
 * Holds one queue subscription and keeps its cloud credentials fresh for the subscribers
 * registered on it. A registration made while the refresh timer is idle fetches credentials for
 * the subscription's transport endpoint and hands them to every registered callback. Each
 * successful fetch then arms a timer at 90% of the remaining lifetime, and the timer fires a new
 * fetch. The subscribers share the credentials, the callback map and the timer, guarded in part by
 * a lock. When the session leaves the Opened state, or a fetch throws, the timer stops, every
 * subscriber is asked to stop polling, and the OnStop callback then receives the node and its
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using NLog;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Represents a Queue Node instance when a request is made to create/activate a queue.
    /// </summary>
    internal sealed class QueueNode : IQueueNode, IDisposable, IQueueRegistration
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Endpoint to query to refresh cloud credentials when the session config has no
        /// apis.auth.cloud-credentials entry
        /// </summary>
        public static string CloudCredentialsEndpoint { get; internal set; } = "https://api.solneto.com/auth/cloud-credentials/v1/";
        
        /// <summary>
        /// Its Enabled flag also marks that credentials have been set up: RegisterAsync and the
        /// session-state handler both test it.
        /// </summary>
        private readonly Timer _cloudCredentialsRefreshTimer = new Timer();
        private readonly object _lockObj = new object();
        private readonly string _endpoint;
        /// <summary>
        /// Maps each subscriber to a callback taking credentials and an error. Success paths pass
        /// the credentials with a null error, and the HTTP failure path passes null with an error
        /// report.
        /// </summary>
        private readonly Dictionary<IQueueSubscriber, Action<JObject, JObject>> _subscribers = new Dictionary<IQueueSubscriber, Action<JObject, JObject>>();

        private JObject _credentials;
        private Action<IQueueNode, Dictionary<IQueueSubscriber, Action<JObject, JObject>>> _onStopProcessing;
        private bool _disposed;

        public QueueNode(JObject queueSubscriptionDetails, ISession session)
        {
            // A missing transportInfo.endpoint makes construction fail with
            // InvalidOperationException, because every credential request needs that endpoint.
            _endpoint = queueSubscriptionDetails?["transportInfo"]?["endpoint"]?.ToString();
            if (_endpoint == null)
                throw new InvalidOperationException($"{nameof(QueueNode)} (Constructor) parameter {nameof(queueSubscriptionDetails)} missing endpoint value in the following instance {queueSubscriptionDetails}");
            
            SubscriptionDetails = queueSubscriptionDetails;
            SubscriptionID = SubscriptionDetails["subscriptionID"].ToString();
            Session = session;
            CryptographyKey = SubscriptionDetails["transportInfo"]?["cryptographyKey"].ToString();

            _cloudCredentialsRefreshTimer.Elapsed += CloudRefreshTimerHandler;

            // Any state other than Opened stops processing, but only while the timer is running,
            // so a node whose credentials were never set up is left alone.
            session.OnState((state, msg, s) =>
            {
                if (state == Core.Session.State.Opened) 
                    return;
                
                if (!_cloudCredentialsRefreshTimer.Enabled) 
                    return;
                
                logger.Info($"Session State changed to {state}. Queue Node will stop processing.");
                StopQueueNodeProcessing();
            });
        }

        private void StopQueueNodeProcessing()
        {
            _cloudCredentialsRefreshTimer.Stop();

            List<Task<bool>> tasks = new List<Task<bool>>();

            // Send Stop to all subscribers
            foreach (IQueueSubscriber subscriber in _subscribers.Keys)
            {
                tasks.Add(subscriber.StopPollingAsync());
            }

            // OnStop runs only after every subscriber's stop task has completed, and it receives
            // the subscriber map.
            Task.WhenAll(tasks).ContinueWith(task =>
            {
                _onStopProcessing?.Invoke(this, _subscribers);
            });
        }

        public JObject SubscriptionDetails { get; private set; }

        public string SubscriptionID { get; }

        /// <summary>
        /// Sets the callback to trigger when the queue is no longer processing.
        /// </summary>
        /// <param name="onStopCallback">Callback to use</param>
        public void OnStop(Action<IQueueNode, Dictionary<IQueueSubscriber, Action<JObject, JObject>>> onStopCallback)
        {
            _onStopProcessing = onStopCallback;
        }

        public void Dispose()
        {
            // The flag makes repeated calls, including the one from the finalizer, stop the timer
            // only once.
            if (!_disposed)
            {
                logger.Debug("Disposing Queue");
                _disposed = true;
                _cloudCredentialsRefreshTimer?.Stop();
            }

            GC.SuppressFinalize(this);
        }

        // Finalizer to dispose the QueueNode
        ~QueueNode()
        {
            Dispose();
        }

        public async Task<bool> RegisterAsync(IQueueSubscriber subscriber, Action<JObject, JObject> cb)
        {
            var result = true;
            lock (_lockObj)
            {
                // Registering the same subscriber again replaces its callback.
                _subscribers[subscriber] = cb;
            }
            // With no running timer, a fetch is made and its result goes to every subscriber, the
            // new one included; a failed fetch makes this return false. Otherwise the cached
            // credentials are handed over at once.
            if (!_cloudCredentialsRefreshTimer.Enabled)
            {
                result = await RefreshCloudCredentialsAsync().ConfigureAwait(false);
            }
            else
            {
                // Pass the available credentials to subscriber
                cb.Invoke(_credentials, null);
            }

            return result;
        }

        public void UnRegister(IQueueSubscriber subscriber)
        {
            lock (_lockObj)
            {
                _subscribers.Remove(subscriber);
            }
        }

        public ISession Session { get; private set; }

        public string CryptographyKey { get; private set; }

        private async Task<bool> RefreshCloudCredentialsAsync()
        {
            JObject report;

            IEndpointResponse response;

            try
            {
                // The config entry auth.cloud-credentials takes precedence over the static
                // CloudCredentialsEndpoint. The queue's own endpoint is sent as the endpoint query
                // parameter.
                response = await EndpointRequest.Definition(Session.ConfigDb?.ApiUrl("auth.cloud-credentials", "root") ?? CloudCredentialsEndpoint)
                              .QueryParameter("endpoint", _endpoint)
                              .GetDataAsync(Session).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A thrown request halts the whole node, not just this refresh, and the method
                // returns false.
                StopQueueNodeProcessing();
                logger.Error(e);
                return false;
            }

            lock (_lockObj)
            {
                if (response.IsSuccess)
                {
                    _credentials = response.Data?.Raw as JObject;
                }
                else
                {
                    // On an HTTP failure each subscriber gets null credentials with this report,
                    // and UpdateTimer is skipped, so the timer interval stays unchanged.
                    report = Core.Session.PrepareStdError("RefreshCloudCredentials failed", response.HttpStatus);

                    // Errored while subscribed, send error to all the subscribers.
                    foreach (KeyValuePair<IQueueSubscriber, Action<JObject, JObject>> entry in _subscribers)
                    {
                        entry.Value.Invoke(null, report);
                    }

                    logger.Error(report);
                    return false;
                }

                // Callbacks run while the lock is held, so a subscriber that registers or
                // unregisters from another thread waits until they finish.
                foreach (KeyValuePair<IQueueSubscriber, Action<JObject, JObject>> entry in _subscribers)
                {
                    entry.Value.Invoke(_credentials, null);
                }

                UpdateTimer();
                return true;
            }
        }

        private void UpdateTimer()
        {
            var expirationToken = _credentials?["credentials"]?["expiration"];

            // A missing or unparseable expiration is logged as fatal and leaves the timer
            // unchanged.
            if (!Core.Session.TryParseDateTimeFromToken(expirationToken, out var expirationTime))
            {
                logger.Fatal($"Unable to Set Queue Cloud Credentials timer.  Cannot process/locate expiration {expirationToken} for credentials: {_credentials}");
                return;
            }

            // Set timer to refresh our cloud credentials.  Minus a small buffer which is 10%.
            var nextRefreshTime = (expirationTime - DateTime.UtcNow).TotalMilliseconds * .90;

            // The wait is 90% of the time left. Credentials expiring in 60 minutes give 3,240,000
            // ms, about 54 minutes. An expiration already in the past gives zero or less and
            // leaves the timer unchanged.
            if (nextRefreshTime <= 0)
            {
                logger.Error($"Unable to Set Queue Cloud Credentials timer.  Expiration {expirationToken} has already passed.");
                return;
            }
            _cloudCredentialsRefreshTimer.Interval = nextRefreshTime;
            _cloudCredentialsRefreshTimer.Start();
            if (logger.IsEnabled(LogLevel.Debug))
            {
                // The interval is converted to whole minutes by dividing by 60000 and rounding.
                logger.Debug($"RDP expects queue cloud credentials to be refreshed at {expirationToken.Value<string>()} UTC.  Our session will attempt to refresh in ~{Math.Round(_cloudCredentialsRefreshTimer.Interval / 60000.0)} minutes.");
            }
        }

        /// <summary>
        /// Runs each time the interval elapses. The refresh it starts recomputes the interval from
        /// the new expiration.
        /// </summary>
        private async void CloudRefreshTimerHandler(object source, ElapsedEventArgs e)
        {
            logger.Debug("Refreshing Queue Cloud Credentials...");
            await RefreshCloudCredentialsAsync().ConfigureAwait(false);
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("{");
            builder.AppendLine($"\tSubscription ID: {SubscriptionID}");
            builder.AppendLine($"\tFull Details: {SubscriptionDetails}");
            builder.AppendLine("}");

            return builder.ToString();
        }
    }
}
