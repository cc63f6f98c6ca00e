/*
 * Receives encrypted messages from an AWS SQS queue for a queue node, either one at a time or in a
 * background polling loop. Before any receive, the subscriber registers with the queue through
 * IQueueRegistration, and the registration callback hands over session credentials and an
 * endpoint, from which the nested Credentials class builds the SQS client once. Each received body
 * is decrypted with the queue's key, wrapped in a QueueResponse, passed to the user callback and
 * then deleted from SQS. The _cts field marks an active polling run: while it is set,
 * single-message reads are refused and a second polling start returns false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using NLog;
using Message = Amazon.SQS.Model.Message;

namespace MELTANO.Data.Delivery.Queue
{
   internal class AWSSubscriber : IAWSSubscriber
    {
        /// <summary>
        /// Static so the nested Credentials class can log through it as well.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Non-null only while a polling run is active; it is created by StartPollingAsync and
        /// disposed and reset to null in that run's continuation, which is what lets polling be
        /// started again.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Copied from _cts so that the polling loop and its SQS receive calls both observe the
        /// cancellation raised by StopPollingAsync.
        /// </summary>
        private CancellationToken _cancellationToken;

        /// <summary>
        /// Params: To setup our AWSSubscriber
        /// </summary>
        internal class Params : IAWSSubscriberParams
        {
            public IQueueNode Queue { get; set; }
            /// <summary>
            /// Only the polling loop reads this value; single-message reads use their own
            /// timeoutInSeconds argument instead.
            /// </summary>
            public int MessagePollingInterval { get; set; } = 20; // Duration in seconds to wait for a message to arrive on our queue before sending another request.  Note: default is a Long poling of 20 seconds
        }

        /// <summary>
        /// The fluent setters change this same instance, and Properties exposes it only through the
        /// interface.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        public IAWSSubscriberParams Properties => RequestParams;

        /// <summary>
        /// Our crypto object for decoding our messages:
        /// </summary>
        private readonly Crypto _crypt = new Crypto();

        /// <summary>
        /// Our AWS Credentials object:
        /// </summary>
        private readonly Credentials _credentials = new Credentials();
        /// <summary>
        /// Derives from AWSCredentials so the SQS client, built with this object, calls
        /// GetCredentials when it signs requests; replacing RdpCredentials therefore takes effect
        /// without rebuilding the client.
        /// </summary>
        private sealed class Credentials : AWSCredentials
        {
            /// <summary>
            /// Serialises swapping the session credentials against GetCredentials reading them, so
            /// a request never sees a half-replaced set.
            /// </summary>
            private readonly object _lockObj = new object();

            /// <summary>
            /// The URL of our AWS SQS End point:
            /// </summary>
            public string QueueEndpoint { get; set; }

            /// <summary>
            /// Null until DefineCredentials has run once; the receive and delete paths check for
            /// null before using it.
            /// </summary>
            public AmazonSQSClient SQSClient { get; set; }

            /// <summary>
            /// The AWS Credentials object we need for our AWS SQS access: set our AWS token details
            /// </summary>
            public SessionAWSCredentials RdpCredentials
            {
                get => _rdpCredentials;
                set
                {
                    lock (_lockObj)
                    {
                        _rdpCredentials = value;
                    }
                }
            }

            /// <summary>
            /// One request object is reused for every delete: QueueUrl is set once when the client
            /// is built, and ReceiptHandle is overwritten for each message.
            /// </summary>
            public DeleteMessageRequest SQSDeleteRequest { get; } = new DeleteMessageRequest();
            
            /// <summary>
            /// The AWS IAWSCredentials method to get our current valid credentials.
            /// </summary>
            /// <returns>ImmutableCredentials</returns>
            public override ImmutableCredentials GetCredentials()
            {
                lock (_lockObj)// Make sure our credentials are not changed in the middle of our GetCredentials call:
                {
                    return RdpCredentials.GetCredentials();
                }
            }


            private SessionAWSCredentials _rdpCredentials; // Our RDP Access Credentials
            /// <summary>
            /// Expects a JObject holding "endpoint" and a "credentials" object with accessKeyId,
            /// secretKey and sessionToken. It runs on every successful registration: the keys are
            /// replaced each time, while the endpoint and client are set up only on the first call.
            /// </summary>
            public void DefineCredentials(JObject credentials)
            {
                if (logger.IsEnabled(LogLevel.Debug)) logger.Debug($"Defining credentials for our AWSSubscriber: {credentials?["endpoint"]}");

                RdpCredentials = new SessionAWSCredentials(credentials["credentials"]?["accessKeyId"]?.ToString(), // Provides the required AWS Access Key ID from our RDP Gateway
                                                           credentials["credentials"]?["secretKey"]?.ToString(),  // Provides the required AWS secret key from our RDP Gateway
                                                           credentials["credentials"]?["sessionToken"]?.ToString()); // Provides the required AWS session token from our RDP gateway

                // On later calls the existing client keeps its endpoint and picks up the new keys
                // through GetCredentials.
                if (QueueEndpoint==null) // Defined our AWS End Point for our SQS queue only if it has not been set:
                {
                    // Left empty as the service URL when the registration data carries no
                    // endpoint.
                    string endPoint = string.Empty;
                    QueueEndpoint = credentials["endpoint"]?.ToString();
     
                    if (QueueEndpoint != null)
                    {
                        var uri = new Uri(QueueEndpoint);
                        endPoint = "https://" + uri.Authority; // Note: AWS won't accept the path that is part of the Uri when defining an AWS end point.
                    }
                    else
                    {
                        logger.Error("AWSQueueSubscriber failed to retrieve endpoint.");
                    }

                    var sqsConfig = new AmazonSQSConfig // Define our properties for our AWS SQS Service:
                    {
                        ServiceURL = endPoint
                    };

                    /************************************************
                     * Define our AWS SQS Client with our creds and the sqsConfig object
                     ***********************************************/
                    SQSClient = new AmazonSQSClient(this, sqsConfig);
                    // The delete request needs the full queue URL, not the service URL built
                    // above.
                    SQSDeleteRequest.QueueUrl = QueueEndpoint;
                }
            }
        };

        /// <summary>
        /// Rejects any queue whose transportType is not "AWS-SQS" or that does not implement
        /// IQueueRegistration, because registration, the decryption key and unregistration all come
        /// from that interface.
        /// </summary>
        public AWSSubscriber(IQueueNode queue)
        {
            if (queue == null)
            {
                throw new ArgumentNullException(nameof(queue), "AWSSubscriber (Constructor) required parameter is null.");
            }

            if (queue.SubscriptionDetails?["transportInfo"]?["transportType"]?.ToString() != "AWS-SQS")
            {
                throw new ArgumentException($"{nameof(AWSSubscriber)} expects an AWS Queue.  Queue details: {queue.SubscriptionDetails}");
            }

            if (queue is IQueueRegistration registration)
            {
                RegisteredQueue = registration;
            }
            else
            {
                throw new ArgumentException("AWSSubscriber expects AWS Queue to implement the IQueueRegistration interface");
            }

            RequestParams.Queue = queue;
        }

        /// <summary>
        /// Blocks the calling thread until the async read completes.
        /// </summary>
        public IQueueResponse GetNextMessage(int timeoutInSeconds = 20, CancellationToken cancellationToken = default(CancellationToken)) =>
            GetNextMessageAsync(timeoutInSeconds, null, cancellationToken).GetAwaiter().GetResult();

        public IQueueResponse GetNextMessage(int timeoutInSeconds, Action<IQueueResponse, IQueueSubscriber> cb, CancellationToken cancellationToken = default(CancellationToken)) =>
            GetNextMessageAsync(timeoutInSeconds, cb, cancellationToken).GetAwaiter().GetResult();

        public Task<IQueueResponse> GetNextMessageAsync(int timeoutInSeconds = 20, CancellationToken cancellationToken = default(CancellationToken)) =>
            GetNextMessageAsync(timeoutInSeconds, null, cancellationToken);


        /// <summary>
        /// Every call registers anew, performs one receive and unregisters again in the finally
        /// block of the receive step. It returns null when registration reports false, and throws
        /// while a polling run owns _cts.
        /// </summary>
        public async Task<IQueueResponse> GetNextMessageAsync(int timeoutInSeconds, Action<IQueueResponse, IQueueSubscriber> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (_cts == null)
            {
                if (await SubscriberRegistrationIsDone(cb).ConfigureAwait(false)) //Registers with our Queue for our AWS Credentials and tell it polling is about to begin
                {
                    return await ProcessSuccessfullyReceivedMessage(timeoutInSeconds, cb, cancellationToken).ConfigureAwait(false);
                }
                // We didn't get the required properties to set our request params so return null
                return null;
            }
            throw new InvalidOperationException("Attempting to execute a GetNextMessage.");
        }

        /// <summary>
        /// Asks SQS for at most one message, long-polling for timeoutInSeconds, which SQS accepts
        /// only in the range 0 to 20.
        /// </summary>
        private async Task<IQueueResponse> ProcessSuccessfullyReceivedMessage(int timeoutInSeconds, Action<IQueueResponse, IQueueSubscriber> cb, CancellationToken cancellationToken)
        {
            try
            {
                /*************************************************
                * Setup our Receive Message Request Parameters
                *************************************************/
                var rm = new ReceiveMessageRequest(_credentials.QueueEndpoint)
                {
                    WaitTimeSeconds = timeoutInSeconds,
                    MaxNumberOfMessages = 1
                };

                /*************************************************
                * Request one message from our AWS Queue and process it:
                *************************************************/
                if (_credentials.SQSClient == null)
                {
                    // The client is still null when the registration callback never defined
                    // credentials; the finally block still unregisters.
                    return null;
                }

                ReceiveMessageResponse response = await _credentials.SQSClient.ReceiveMessageAsync(rm, cancellationToken);
                if (response?.HttpStatusCode == HttpStatusCode.OK) //Received our message(s)
                {
                    IQueueResponse result;
                    if (response.Messages.Count > 0 ) // Successfully read our messages from SQS; attempt to process it.
                    {
                        result = await ProcessMessageAsync(response, response.Messages[0], cb).ConfigureAwait(false);
                    }
                    else
                    {
                        // An empty receive still produces a successful response carrying an empty
                        // Raw object, rather than null.
                        result = await ProcessMessageAsync(response, null, cb).ConfigureAwait(false);
                    }
                    
                    return result;
                }

                logger.Warn($"{nameof(GetNextMessageAsync)} issue retrieving messages. HTTPStatusCode: {response?.HttpStatusCode}");
            }
            catch (Exception e)
            {
                logger.Error(e);
                // Rethrows with the original stack after logging; the finally block runs either
                // way.
                throw;
            }
            finally
            {
                RegisteredQueue.UnRegister(this);// Let our queue know we are completely done with our AWS Queue
            }

            // Reached after a non-OK HTTP status has been logged.
            return null;
        }

        /// <summary>
        /// The queue given to the constructor; the Queue() setter does not change it.
        /// </summary>
        private IQueueRegistration RegisteredQueue { get; }


        /// <summary>
        /// Both callback overloads funnel into one dynamic implementation, so synchronous and
        /// Task-returning callbacks share the registration code.
        /// </summary>
        private Task<bool> SubscriberRegistrationIsDone(Action<IQueueResponse, IQueueSubscriber> cb) => SubscriberRegistrationIsDoneInternal(cb);

        private Task<bool> SubscriberRegistrationIsDone(Func<IQueueResponse, IQueueSubscriber, Task> cb) => SubscriberRegistrationIsDoneInternal(cb);


        /// <summary>
        /// The bool result comes from RegisterAsync itself. Inside the registration callback, an
        /// error is passed to the user callback as a QueueResponse with Error set, while success
        /// stores the credentials and endpoint.
        /// </summary>
        private Task<bool> SubscriberRegistrationIsDoneInternal(dynamic cb)
        {
            return RegisteredQueue.RegisterAsync(this, (credentials,error)=>
            {
                if (error != null) //Failed our authorization:
                {
                    if (cb != null)
                    {
                        var response = new QueueResponse
                        {
                            Error = error
                        };
                        cb(response, this);
                    }
                }
                else
                {
                    _credentials.DefineCredentials(credentials);
                }
            });
        }


        /// <summary>
        /// Only RequestParams.Queue changes; registration, the decryption key and unregistration
        /// keep using the constructor's queue.
        /// </summary>
        public IAWSSubscriber Queue(IQueueNode queue)
        {
            RequestParams.Queue = queue;
            return this;
        }

        public IAWSSubscriber MessagePollingInterval(int pollingIntervalInSecs)
        {
            RequestParams.MessagePollingInterval = pollingIntervalInSecs;
            return this;
        }


        /// <summary>
        /// Blocks for the whole polling run, which ends only after StopPolling is called from
        /// another thread or the loop fails.
        /// </summary>
        public bool StartPolling(Action<IQueueResponse, IQueueSubscriber> cb) =>
            StartPollingAsync(cb).GetAwaiter().GetResult();

        /// <summary>
        /// Returns false at once when a run is already active. Otherwise the returned task
        /// completes when the loop ends, yielding whether registration succeeded.
        /// </summary>
        public Task<bool> StartPollingAsync(Action<IQueueResponse, IQueueSubscriber> cb)
        {
            bool result = false;
            if (_cts == null) // Not currently polling:
            {
                _cts = new CancellationTokenSource();
                _cancellationToken = _cts.Token;

                var task = Task.Run(async () =>
                                    {
                                        bool registered = await SubscriberRegistrationIsDone(cb).ConfigureAwait(false);
                                        if (registered)
                                        {
                                            await PollAsync(cb).ConfigureAwait(false);
                                            // Runs only when PollAsync returns without throwing.
                                            RegisteredQueue.UnRegister(this); // Notify our queue that we no longer are using it.
                                        }
                                        return registered;
                                    }, _cancellationToken);

                return task.ContinueWith(t =>
                {
                    // Runs whether the run succeeded, failed or was cancelled, so a new
                    // StartPolling can begin afterwards.
                    _cts.Dispose();
                    _cts = null;

                    if (t.Exception != null)
                    {
                        // Rethrows the first inner exception so callers see the original error
                        // rather than an AggregateException wrapper.
                        throw t.Exception.InnerException ?? t.Exception;
                    }

                    if (t.IsCompleted)
                    {
                        result = t.Result;
                    }

                    return result;
                });

            }

            return Task.FromResult(result);

        }

        /// <summary>
        /// Same flow as the Action overload, except that each callback's Task is awaited before the
        /// next message is handled.
        /// </summary>
        public Task<bool> StartPollingAsync(Func<IQueueResponse, IQueueSubscriber, Task> cb)
        {
            bool result = false;
            if (_cts == null)// Not currently polling:
            {
                _cts = new CancellationTokenSource();
                _cancellationToken = _cts.Token;

                var task = Task.Run(async () =>
                {
                    bool registered = await SubscriberRegistrationIsDone(cb).ConfigureAwait(false);
                    if (registered)
                    {
                        await PollAsync(cb).ConfigureAwait(false);
                        RegisteredQueue.UnRegister(this); // Notify our queue that we no longer are using it.
                    }

                    return registered;
                }, _cancellationToken);

                return task.ContinueWith(t =>
                {
                    _cts.Dispose();
                    _cts = null;

                    if (t.Exception != null)
                    {
                        throw t.Exception.InnerException ?? t.Exception;
                    }

                    if (t.IsCompleted)
                    {
                        result = t.Result;
                    }

                    return result;
                });
            }

            return Task.FromResult(result);
        }

        public bool StopPolling() => StopPollingAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Only signals cancellation and returns true at once, without waiting for the loop to
        /// stop; nothing happens when no run is active.
        /// </summary>
        public Task<bool> StopPollingAsync()
        {
            _cts?.Cancel();
            return Task.FromResult(true);
        }


        private Task<bool> PollAsync(Action<IQueueResponse, IQueueSubscriber> cb) => PollAsyncInternal(cb);

        private Task<bool> PollAsync(Func<IQueueResponse, IQueueSubscriber, Task> cb) => PollAsyncInternal(cb);

        /// <summary>
        /// Repeats long-polling receives of up to ten messages until cancellation is requested,
        /// handling each batch in order and awaiting each message so callbacks never overlap.
        /// Cancellation during a receive that surfaces as TaskCanceledException counts as a normal
        /// end.
        /// </summary>
        private async Task<bool> PollAsyncInternal(dynamic cb)
        {
            try
            {
                var req = new ReceiveMessageRequest(_credentials.QueueEndpoint)
                {
                    WaitTimeSeconds = RequestParams.MessagePollingInterval,
                    MaxNumberOfMessages = 10
                };
                ReceiveMessageResponse response = null;
                while (!_cancellationToken.IsCancellationRequested)
                {
                    response = await _credentials.SQSClient?.ReceiveMessageAsync(req, _cancellationToken);
                    if (response?.HttpStatusCode == HttpStatusCode.OK)
                    {
                        if (response.Messages != null)
                        {
                            foreach (var message in response.Messages)
                            {
                                // Because cb is dynamic the call is bound at runtime, so the
                                // result is awaited through a dynamic variable as well.
                                dynamic task = ProcessMessageAsync(response, message, cb);
                                await task.ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        logger.Warn($"{nameof(AWSSubscriber)} issue retrieving messages. HTTPStatusCode: {response?.HttpStatusCode}");
                    }
                }

                return true;

            }
            catch (TaskCanceledException ex)
            {
                logger.Debug("The PollAsync "+ ex.Message);
                return true;
            }
            catch (Exception ex)
            {
                // The capture keeps the original stack trace; polling is cancelled before
                // rethrowing so that _cancellationToken reflects the stop.
                ExceptionDispatchInfo exceptionDispatchInfo = ExceptionDispatchInfo.Capture(ex);
                await StopPollingAsync().ConfigureAwait(false);
                exceptionDispatchInfo.Throw();
            }

            return true;
        }

        /// <summary>
        /// A null message produces an empty successful response without invoking the callback.
        /// Otherwise the body is decrypted, the callback is run, and only then is the message
        /// deleted. If decryption or the callback throws, the delete is skipped, so SQS can deliver
        /// the message again once its visibility timeout runs out.
        /// </summary>
        private async Task<IQueueResponse> ProcessMessageAsync(ReceiveMessageResponse queueResponse,
                                                       Message message,
                                                       dynamic cb)
        {
            var response = new QueueResponse();

            if (message == null)
            {
                //We received an empty payload from AWS SQS but we still need to return our cb() data for System Test verification. So
                //set the appropriate response properties and return:
                response.Data = new QueueMessage { Raw = new JObject() };
                response.IsSuccess = true;
                // Records the SQS request id and metadata even for an empty receive.
                RequestDetails(queueResponse,response.RequestMessage);
                return response;
            }

            JObject decryptMessageBody;
            
            try
            {
                // Decrypts with the key held by the registered queue; a failure here goes to the
                // outer catch.
                decryptMessageBody = _crypt.Decrypt(RegisteredQueue.CryptographyKey,
                                                    message.Body);

                response.IsSuccess = true;
                response.Data = new QueueMessage { Raw = decryptMessageBody };
                response.IsMessageAvailable = true;

                RequestDetails(queueResponse, response.RequestMessage);

                /*****************************************
                 * Send the response to our user callback
                 ****************************************/
                var asyncCb = cb as Func<IQueueResponse, IQueueSubscriber, Task>;
                // Task-returning callbacks are awaited and plain Actions are called directly, so
                // deletion waits for either kind to finish.
                if (asyncCb != null) await asyncCb(response, this).ConfigureAwait(false);
                else if (cb != null) cb(response, this);

                try //Attempt to delete the message from SQS, but log an error on failure to do so: AWSSQS will however then come back with the message in about 30 seconds
                {
                    _credentials.SQSDeleteRequest.ReceiptHandle = message.ReceiptHandle;
                    if (_credentials.SQSClient == null)
                    {
                        // Without a client no delete is attempted, and the message stays in the
                        // queue.
                        return response;
                    }

                    var deleteRes = await _credentials.SQSClient.DeleteMessageAsync(_credentials.SQSDeleteRequest).ConfigureAwait(false);

                    if (deleteRes.HttpStatusCode != HttpStatusCode.OK)
                    {
                        logger.Warn($"{nameof(AWSSubscriber)} failed to delete SQS message with ID: {message.MessageId}. HTTPStatusCode: {deleteRes.HttpStatusCode}");
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(e, $"{nameof(AWSSubscriber)} failed to delete SQS message with ID: {message.MessageId}.");
                }
                
                return response;
            }
            catch (Exception ex)
            {
                // Covers failures in decryption and in the callback; the user callback receives
                // the error response as well as the caller.
                var errorDescription = $"{nameof(AWSSubscriber)} failed to process message ID {message.MessageId}.";
                logger.Error(ex, errorDescription);
                QueueResponse error = ErrorResponse(response, ex, errorDescription);
                if (cb != null) cb(error, this);
                return error;
            }
        }

        /// <summary>
        /// Mutates and returns the same response, so fields set before the failure (for example
        /// IsSuccess after a callback error) remain as they were.
        /// </summary>
        private static QueueResponse ErrorResponse(QueueResponse response,
                            Exception e,
                            string details)
        {
            response.Error = new JObject
            {
                ["Exception"] = Session.DefineExceptionObj(e),
                ["Contents"] = details
            };
            return response;
        }

        /// <summary>
        /// Copies the SQS request id and the metadata dictionary into the given JObject; a null
        /// response leaves it unchanged.
        /// </summary>
        private static void RequestDetails(ReceiveMessageResponse response, JObject result)
        {
            if (response == null)
            {
                return;
            }
            ResponseMetadata rm = response.ResponseMetadata;
            result["RequestId"] = rm.RequestId;
            result["MetaData"] = JObject.FromObject(rm.Metadata);
        }
    }
}
