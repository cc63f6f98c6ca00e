namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// States of an item stream.
    /// </summary>
    public static class Stream
    {
        /// <summary>
        /// State of an item stream.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Not opened, or closed by the client or the server.
            /// </summary>
            Closed,

            /// <summary>
            /// Open requested and waiting for the server, or waiting to recover after a connection loss.
            /// </summary>
            Pending,

            /// <summary>
            /// Open and receiving data.
            /// </summary>
            Opened,
        }
    }
}
