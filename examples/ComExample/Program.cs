// The COM library's example: plays the part of an Excel VBA macro. It creates a WorkspaceSession
// (which the macro must do first), opens it through the Workspace proxy (the stand-in server run
// with --port-file; the desktop session finds the proxy port and app key through the user config,
// LD_LIB_CONFIG_FILE or ./meltano-data.config.json), prints the session state, calls each COM class once
// into an in-memory sheet of the Excel stand-in, prints the cells, and closes the session.
using System;
using System.Collections.Generic;
using System.Globalization;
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

            new MarketPrice().DisplayCell(ws.Range["A1"]).GetData("IBM.N, VOD.L", "DSPLY_NAME, BID, ASK, TRADE_DATE", null);
            new HistoricalPricing().Fields("TRDPRC_1, ACVOL_UNS").RequestMode("INTERVAL:1D NBROWS:3 GRIDFORMAT:merge")
                .DisplayCell(ws.Range["A5"]).GetData("IBM.N, VOD.L");
            new FundamentalAndReference().DisplayCell(ws.Range["A11"])
                .GetData("IBM.N, VOD.L", new object[] { "TR.CommonName", "TR.Revenue", "TR.EmployeesCount" }, "Scale=6");
            Print(ws);
            var rics = (string[])new RDPSearch().GetData(AssetClassEnum.EQUITY, "query=International", "NBROWS:5 SORT:RIC");
            Console.WriteLine($"RDPSearch: {string.Join(", ", rics)}");

            session.CloseSession();
            Console.WriteLine($"IsSessionActive: {session.IsSessionActive}");
            return 0;
        }

        /// <summary>
        /// Prints the sheet's used range, one row per line, with each cell's comment after it.
        /// </summary>
        private static void Print(Worksheet ws)
        {
            Range used = ws.UsedRange;
            for (int row = 1; row <= used.Rows.Count; row++)
            {
                var cells = new List<string>();
                for (int col = 1; col <= used.Columns.Count; col++)
                {
                    Range cell = used.Cells[row, col];
                    object value = cell.Value;
                    cells.Add((value is DateTime date ? date.ToString("yyyy-MM-dd") : Convert.ToString(value, CultureInfo.InvariantCulture))
                        + (cell.Comment != null ? $" [{cell.Comment.Text().Trim()}]" : ""));
                }
                Console.WriteLine($"{used.Cells[row, 1].Address[false, false]}\t{string.Join(" | ", cells)}");
            }
        }
    }
}
