// The data library's example: opens the platform session named by the user config
// (LD_LIB_CONFIG_FILE or ./meltano-data.config.json), asks the pricing snapshot endpoint for two
// instruments, streams the same two over OMM for a few seconds, prints what came back and closes.
using System;
using System.Threading;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Delivery.Stream;

namespace DataExample
{
    public static class Program
    {
        public static int Main()
        {
            var items = new[] { "IBM.N", "VOD.L" };
            // The using declaration disposes the session when Main returns, including the early
            // failure return; the state and event handlers only print.
            using var session = Session.Definition().GetSession()
                .OnState((state, msg, s) => Console.WriteLine($"State: {msg}"))
                .OnEvent((code, msg, s) => Console.WriteLine($"Event: {code}"));
            // Any state other than Opened ends the example with exit code 1 before any request is
            // made, after printing LastEventMessage.
            if (session.Open() != Session.State.Opened)
            {
                Console.WriteLine($"Session did not open: {session.LastEventMessage}");
                return 1;
            }

            // The two items are joined into one comma-separated universe, "IBM.N,VOD.L", and the
            // fields list is sent the same way.
            var response = EndpointRequest.Definition("/data/pricing/snapshots/v1/")
                .QueryParameter("universe", string.Join(",", items))
                .QueryParameter("fields", "DSPLY_NAME,BID,ASK")
                .GetData();
            Console.WriteLine($"Snapshot: HTTP {response.HttpStatus["HTTPStatusCode"]}");
            // A message without Key, Name or Fields prints an empty value through the
            // null-conditional operators instead of throwing.
            foreach (var message in response.Data.Raw)
            {
                Console.WriteLine($"  {message["Key"]?["Name"]}: {message["Fields"]?.ToString(Newtonsoft.Json.Formatting.None)}");
            }

            // The stream opens on the already opened session for the same two items; each callback
            // prints one line per refresh, update, status or error.
            using var stream = OMMStream.Definition(items).Fields("DSPLY_NAME", "BID", "ASK", "TRDPRC_1").GetStream(session)
                .OnRefresh((item, msg, s) => Console.WriteLine($"Refresh {item}: {msg["Fields"]?.ToString(Newtonsoft.Json.Formatting.None)}"))
                .OnUpdate((item, msg, s) => Console.WriteLine($"Update  {item}: {msg["Fields"]?.ToString(Newtonsoft.Json.Formatting.None)}"))
                .OnStatus((item, msg, s) => Console.WriteLine($"Status  {item}: {msg["State"]?.ToString(Newtonsoft.Json.Formatting.None)}"))
                .OnError((item, msg, s) => Console.WriteLine($"Error   {item}: {msg}"));
            Console.WriteLine($"Stream: {stream.Open()}");
            // The main thread sleeps three seconds so that refreshes and updates can be printed
            // before Close ends the stream.
            Thread.Sleep(3000);
            stream.Close();
            Console.WriteLine($"Stream: {stream.OpenState}");

            // Closes the session explicitly; the using declarations still dispose the stream and
            // session at the end of Main.
            session.Close();
            return 0;
        }
    }
}
