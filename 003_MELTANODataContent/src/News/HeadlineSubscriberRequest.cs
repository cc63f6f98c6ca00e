/*
 * Wraps a queue node in a chainable request that builds a queue subscriber on demand and forwards
 * polling start and stop calls to it. The constructor stores the queue in RequestParams, and the
 * fluent setters record the polling interval and response callback there. The Subscriber property
 * creates the subscriber from RequestParams.Queue on first use, so the queue must already be set
 * before any polling call. Each blocking method just runs its asynchronous counterpart and waits
 * for it.
 */
using MELTANO.Data.Delivery.Queue;
using System;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    internal class HeadlineSubscriberRequest : StreamingHeadlines.IHeadlineSubscriberRequest
    {
        /// <summary>
        /// Stays null until Subscriber is first read; from then on the same instance serves every
        /// polling call, so replacing RequestParams.Queue afterwards does not reach it.
        /// </summary>
        private IQueueSubscriber _subscriber;

        /// <summary>
        /// Starts with MessagePollingInterval at 20 until MessagePollingInterval(int) overrides it.
        /// </summary>
        public HeadlineSubscriberRequest.Params RequestParams { get; set; } = new HeadlineSubscriberRequest.Params();

        public HeadlineSubscriberRequest(IQueueNode queue, Queue.CloudType _)
        {
            RequestParams.Queue = queue;
        }

        public IQueueSubscriber Subscriber
        {
            get
            {
                // Generate a single instance of subscriber at a time.
                if (_subscriber == null)
                {
                    DefineSubcriber();
                }

                return _subscriber;
            }
        }

        /// <summary>
        /// Create an instance of subscriber from queue definition. Only AWS subscriber is supported for now.
        /// </summary>
        private void DefineSubcriber()
        {
            // Built through the queue definition's AWS factory from the queue recorded at
            // construction.
            _subscriber = Queue
                .Definition()
                .CreateAWSSubscriber(RequestParams.Queue);
        }

        /// <inheritdoc cref="StreamingHeadlines.IHeadlineSubscriberRequest.MessagePollingInterval(int)"/>
        public StreamingHeadlines.IHeadlineSubscriberRequest MessagePollingInterval(int interval)
        {
            RequestParams.MessagePollingInterval = interval;
            // Returning this lets calls chain, for example
            // MessagePollingInterval(30).OnResponse(cb).
            return this;
        }

        public StreamingHeadlines.IHeadlineSubscriberRequest OnResponse(Action<StreamingHeadlines.IHeadlineSubscriberRequestParams, IStreamingHeadlinesResponse> cb)
        {
            RequestParams.ResponseCb = cb;
            return this;
        }

        ///<inheritdoc cref="ISubscriber.StartPolling"/>
        public bool StartPolling()
        {
            // GetAwaiter().GetResult() blocks the calling thread and rethrows the task's exception
            // directly rather than wrapping it in an AggregateException.
            return StartPollingAsync().GetAwaiter().GetResult();
        }

        ///<inheritdoc cref="ISubscriber.StartPollingAsync"/>
        public Task<bool> StartPollingAsync()
        {
            // Reading Subscriber here creates the subscriber on the first call; null is passed as
            // the subscriber's polling argument.
            return Subscriber.StartPollingAsync(null);
        }

        ///<inheritdoc cref="ISubscriber.StopPolling"/>
        public bool StopPolling()
        {
            return StopPollingAsync().GetAwaiter().GetResult();
        }

        ///<inheritdoc cref="ISubscriber.StopPollingAsync"/>
        public Task<bool> StopPollingAsync()
        {
            return Subscriber.StopPollingAsync();
        }

        ///<inheritdoc cref="StreamingHeadlines.IHeadlineSubscriberRequest.GetNextMessage(int)"/>
        public IStreamingHeadlinesResponse GetNextMessage(int timeoutInSeconds = 20)
        {
            // Both blocking overloads route through the async ones, so every GetNextMessage
            // variant ends in the two-argument GetNextMessageAsync.
            return GetNextMessageAsync(timeoutInSeconds).GetAwaiter().GetResult();
        }

        ///<inheritdoc cref="StreamingHeadlines.IHeadlineSubscriberRequest.GetNextMessage(int, Action{IStreamingHeadlinesResponse, StreamingHeadlines.IHeadlineSubscriberRequestParams})"/>
        public IStreamingHeadlinesResponse GetNextMessage(int timeoutInSeconds, Action<IStreamingHeadlinesResponse, StreamingHeadlines.IHeadlineSubscriberRequestParams> cb)
        {
            return GetNextMessageAsync(timeoutInSeconds, cb).GetAwaiter().GetResult();
        }

        ///<inheritdoc cref="StreamingHeadlines.IHeadlineSubscriberRequest.GetNextMessageAsync(int)"/>
        public Task<IStreamingHeadlinesResponse> GetNextMessageAsync(int timeoutInSeconds = 20)
        {
            return GetNextMessageAsync(timeoutInSeconds, null);
        }

        ///<inheritdoc cref="StreamingHeadlines.IHeadlineSubscriberRequest.GetNextMessageAsync(int, Action{IStreamingHeadlinesResponse, StreamingHeadlines.IHeadlineSubscriberRequestParams})"/>
        public Task<IStreamingHeadlinesResponse> GetNextMessageAsync(int timeoutInSeconds, Action<IStreamingHeadlinesResponse, StreamingHeadlines.IHeadlineSubscriberRequestParams> cb)
        {
            return Task.FromResult<IStreamingHeadlinesResponse>(null);
        }

        internal class Params : StreamingHeadlines.IHeadlineSubscriberRequestParams
        {
            public IQueueNode Queue { get; set; }
            /// <summary>
            /// Same default of 20 as the timeoutInSeconds default of GetNextMessage.
            /// </summary>
            public int MessagePollingInterval { get; set; } = 20;

            internal Action<StreamingHeadlines.IHeadlineSubscriberRequestParams, IStreamingHeadlinesResponse> ResponseCb { get; set; }
        }
    }
}
