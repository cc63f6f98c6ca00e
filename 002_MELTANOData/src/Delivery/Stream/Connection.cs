namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// States of a streaming connection.
    /// </summary>
    public static class Connection
    {
        /// <summary>
        /// State of a streaming connection.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Not connected.
            /// </summary>
            Closed,

            /// <summary>
            /// Connecting, logging in or waiting to reconnect.
            /// </summary>
            Pending,

            /// <summary>
            /// Connected and logged in.
            /// </summary>
            Opened,
        }
    }
}
