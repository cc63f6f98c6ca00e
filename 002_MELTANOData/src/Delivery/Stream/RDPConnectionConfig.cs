/*
 * Holds the settings for one streaming WebSocket connection and builds its URL from them. Fluent
 * extension setters fill in an instance in a chain, and ToString gives a log-ready summary with
 * secrets masked.
 */
using System.Text;

namespace MELTANO.Data.Delivery.Stream
{
    internal class RDPConnectionConfig : IRDPConnectionConfig
    {
        /// <summary>
        /// Seconds to wait before reconnecting; 15 by default, and 0 or less turns reconnecting
        /// off.
        /// </summary>
        public double RetryInSeconds { get; set; } = 15;

        public string AuthToken { get; set; }

        public string Host { get; set; }

        public string Url => ((RequiresSecureConnection ? "wss" : "ws") + "://" + Host + Path);

        public string Protocol { get; set; }

        public string Path { get; set; }

        public bool RequiresSecureConnection { get; set; }

        public bool RequiresTokenRefresh { get; set; }

        public string Authorization { get; set; }
        public string AppKey { get; set; }

        /// <summary>
        /// Prints host, path, URL and protocol, but only stars for each secret that is set, so it
        /// can be written to logs.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("\tHost: " + this.Host + " (Path: [" + this.Path + "])");
            sb.AppendLine("\tWebSocket URL: " + this.Url);
            sb.AppendLine("\tProtocol: " + this.Protocol);

            if (this.AuthToken != null)
            {
                sb.AppendLine("\tRDP AuthToken: ********");
            }

            if (this.Authorization != null)
            {
                sb.AppendLine("\tDesktop Authorization: ********");
            }

            if (this.AppKey != null)
            {
                sb.AppendLine("\tAppKey: ********");
            }

            sb.AppendLine("}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Each setter writes one property and returns the same instance, so calls can be chained on
    /// one config.
    /// </summary>
    internal static class RDMConnectionConfigExtension
    {
        public static RDPConnectionConfig Host(this RDPConnectionConfig item, string host)
        {
            item.Host = host;
            return item;
        }

        public static RDPConnectionConfig Protocol(this RDPConnectionConfig item, string protocol)
        {
            item.Protocol = protocol;
            return item;
        }

        public static RDPConnectionConfig Path(this RDPConnectionConfig item, string path)
        {
            item.Path = path;
            return item;
        }

        public static RDPConnectionConfig RequiresSecureConnection(this RDPConnectionConfig item, bool secure)
        {
            item.RequiresSecureConnection = secure;
            return item;
        }

        public static RDPConnectionConfig RequiresTokenRefresh(this RDPConnectionConfig item, bool tokenRefresh)
        {
            item.RequiresTokenRefresh = tokenRefresh;
            return item;
        }

        public static RDPConnectionConfig AuthToken(this RDPConnectionConfig item, string token)
        {
            item.AuthToken = token;
            return item;
        }

        public static RDPConnectionConfig Authorization(this RDPConnectionConfig item, string token)
        {
            item.Authorization = token;
            return item;
        }

        public static RDPConnectionConfig AppKey(this RDPConnectionConfig item, string appKey)
        {
            item.AppKey = appKey;
            return item;
        }
    }
}
