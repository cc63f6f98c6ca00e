namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// One open RDP stream: its wire stream ID, its request and the callbacks of its client.
    /// </summary>
    internal class RDPStreamNode
    {
        public string Id { get; set; }
        public IRDPStreamCallback ClientCb { get; set; }
        public IRDPStreamParams RequestParams { get; set; }
    }
}
