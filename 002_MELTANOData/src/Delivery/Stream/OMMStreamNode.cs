/*
 * Holds one cached stream: its item name, stream ID, subscribed callbacks and the request that
 * created it.
 */
using System.Collections.Generic;

namespace MELTANO.Data.Delivery.Stream
{
    internal class OMMStreamNode
    {
        public string Item { get; set; }
        public int Id { get; set; }
        public IList<IOMMStreamCallback> ClientCb { get; set; }

        public IOMMStreamParams RequestParams { get; set; }
    }
}
