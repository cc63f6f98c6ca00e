using System;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// A queue (subscription) created or found by an <see cref="IQueueManager"/>.
    /// </summary>
    public interface IQueueNode
    {
        /// <summary>
        /// The subscription as returned by the queue service.
        /// </summary>
        JObject SubscriptionDetails { get; }

        string SubscriptionID { get; }

        /// <summary>
        /// The session the queue was created or found with.
        /// </summary>
        ISession Session { get; }
    }

    /// <summary>
    /// Hands the cloud credentials and the message key of a queue to its subscribers.
    /// </summary>
    internal interface IQueueRegistration
    {
        /// <summary>
        /// Base64 AES key of the queue messages.
        /// </summary>
        string CryptographyKey { get; }

        /// <summary>
        /// Registers the subscriber; cb receives (credentials, null) or (null, error) now and on
        /// each credentials refresh.
        /// </summary>
        Task<bool> RegisterAsync(IQueueSubscriber subscriber, Action<JObject, JObject> cb);

        void UnRegister(IQueueSubscriber subscriber);
    }
}
