/*
 * Holds the settings for an OMM WebSocket connection and derives its URL from them. The
 * constructor fills Position from the local machine's first IPv4 address. The static extension
 * methods each set one property and return the same instance, so settings can be chained, e.g.
 * config.Host(h).Path(p).RequiresSecureConnection(true). Url is recomputed on every read, so it
 * always reflects the current Host, Path and RequiresSecureConnection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MELTANO.Data.Delivery.Stream
{
    internal class OMMConnectionConfig : IOMMConnectionConfig
    {
        public OMMConnectionConfig()
        {
            // Resolves the local host name and keeps the first address in the InterNetwork (IPv4)
            // family. Array.Find returns null when there is none, for example on a host with only
            // IPv6 addresses.
            var ip = Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList, e => e.AddressFamily == AddressFamily.InterNetwork);
            // Without an IPv4 address, Position falls back to the fixed loopback string rather
            // than staying null.
            Position = ip != null ? ip.ToString() : "127.0.0.1/net";
        }

        public string UserName { get; set; } = Environment.UserName;
        public string ApplicationId { get; set; } = "256";
        public double RetryInSeconds { get; set; } = 15;
        public string Host { get; set; }
        public string Protocol { get; set; } = "tr_json2";

        public string Url => (RequiresSecureConnection ? "wss" : "ws") + "://" + Host + Path;

        public bool RequiresSecureConnection { get; set; }
        public bool RequiresTokenRefresh { get; set; }
        public string Position { get; set; }
        public string AuthToken { get; set; }
        public bool KeepAlive { get; set; }
        public string Path { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("\tHost: " + Host + " (Path: [" + Path + "])");
            sb.AppendLine("\tWebSocket URL: " + Url);
            sb.AppendLine("\tProtocol: " + Protocol);
            // Once AuthToken is set, the output switches to the token and position pair; otherwise
            // it shows the user name and position.
            if (AuthToken == null)
            {
                sb.AppendLine("\tUserName: " + UserName);
                sb.AppendLine("\tPosition: " + Position);
            }
            else
            {
                sb.AppendLine("\tAuthToken: " + AuthToken);
                sb.AppendLine("\tAuthPosition: " + Position);
            }
            sb.AppendLine("\tApplicationID: " + ApplicationId);
            sb.AppendLine("}");

            return sb.ToString();
        }
    }

    static class OMMConnectionConfigExtension
    {
        public static OMMConnectionConfig Host(this OMMConnectionConfig item, string host)
        {
            item.Host = host;
            return item;
        }

        public static OMMConnectionConfig Protocol(this OMMConnectionConfig item, string protocol)
        {
            item.Protocol = protocol;
            return item;
        }

        public static OMMConnectionConfig Path(this OMMConnectionConfig item, string path)
        {
            item.Path = path;
            return item;
        }

        public static OMMConnectionConfig RequiresSecureConnection(this OMMConnectionConfig item, bool secure)
        {
            item.RequiresSecureConnection = secure;
            return item;
        }

        public static OMMConnectionConfig RequiresTokenRefresh(this OMMConnectionConfig item, bool tokenRefresh)
        {
            item.RequiresTokenRefresh = tokenRefresh;
            return item;
        }

        public static OMMConnectionConfig UserName(this OMMConnectionConfig item, string user)
        {
            // A null argument keeps the current value, so the Environment.UserName default
            // survives. Host, Protocol, Path and AuthToken have no such guard and accept null.
            if (user != null)
            {
                item.UserName = user;
            }
            return item;
        }

        public static OMMConnectionConfig Position(this OMMConnectionConfig item, string position)
        {
            if (position != null)
            {
                // A null position keeps the address the constructor chose.
                item.Position = position;
            }
            return item;
        }

        public static OMMConnectionConfig ApplicationId(this OMMConnectionConfig item, string appID)
        {
            if (appID != null)
            {
                // A null id keeps the "256" default.
                item.ApplicationId = appID;
            }
            return item;
        }

        public static OMMConnectionConfig AuthToken(this OMMConnectionConfig item, string token)
        {
            // Passing null clears the token, which makes ToString show UserName again.
            item.AuthToken = token;
            return item;
        }

        public static OMMConnectionConfig ConnectionRetry(this OMMConnectionConfig item, double retryInSeconds)
        {
            item.RetryInSeconds = retryInSeconds;
            return item;
        }

        public static OMMConnectionConfig KeepAlive(this OMMConnectionConfig item, bool keepAlive)
        {
            item.KeepAlive = keepAlive;
            return item;
        }
    }
}
