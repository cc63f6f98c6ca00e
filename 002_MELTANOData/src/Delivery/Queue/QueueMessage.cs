/*
 * Wraps one received queue message as raw JSON.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    internal class QueueMessage : IQueueMessage
    {
        public JToken Raw { get; set; }
    }
}
