// The COM library's example: plays the part of an Excel VBA macro. It creates a WorkspaceSession
// (which the macro must do first), opens it through the Workspace proxy (the stand-in server run
// with --port-file; the desktop session finds the proxy port and app key through the user config,
// LD_LIB_CONFIG_FILE or ./meltano-data.config.json), prints the session state, and closes it.
using System;
using MELTANO.ComLibrary;
using Microsoft.Office.Interop.Excel;

namespace ComExample
{
    public static class Program
    {
        public static int Main()
        {
            WorkspaceSession session = new WorkspaceSession();
            session.StateCb += message => Console.WriteLine($"StateCb: {message}");
            session.EventCb += (code, message) => Console.WriteLine($"EventCb: {code} {message}");

            session.OpenSession();
            Console.WriteLine($"IsSessionActive: {session.IsSessionActive} (library version {session.VersionMajor}.{session.VersionMinor})");
            if (!session.IsSessionActive)
            {
                return 1;
            }

            Application app = new ApplicationClass();
            Worksheet ws = app.Workbooks.Add().Worksheets[1];

            // MarketPrice, HistoricalPricing, FundamentalAndReference and RDPSearch calls go here,
            // each writing into ws (e.g. DisplayCell(ws.Range["B2"])), followed by printing the cells.

            session.CloseSession();
            Console.WriteLine($"IsSessionActive: {session.IsSessionActive}");
            return 0;
        }
    }
}
