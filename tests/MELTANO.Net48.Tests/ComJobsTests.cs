/*
 * Runs the COM library's data classes against one server child process shared by the whole test
 * class, writing into Excel worksheets and checking cell values, cell comments and the returned
 * error lists. ComJobsFixture starts the server on a free HTTP port and waits for it to publish
 * that port in a file. It then writes a user config that points the desktop session at the port
 * and opens one WorkspaceSession, which IClassFixture hands to every test. Each test takes a fresh
 * sheet from the fixture's single Application, so tests never read each other's cells. Parallel
 * runs are turned off because the session tests set the same environment variables.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using MELTANO.ComLibrary;
using Microsoft.Office.Interop.Excel;
using Xunit;

// The COM jobs and the Workspace session tests set the same process-wide environment (proxy port file, user config).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELTANO.Net48.Tests
{
    /// <summary>
    /// One stand-in server (child process, in its Workspace proxy role) and one open WorkspaceSession, as a macro
    /// opens it before using the COM classes.
    /// </summary>
    public sealed class ComJobsFixture : IDisposable
    {
        // The port file WorkspaceSessionTests use: WorkspaceConfig reads WORKSPACE_PROXY_FILE once per process.
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "meltano-net48-tests-" + Process.GetCurrentProcess().Id);
        private readonly Process server;

        public ComJobsFixture()
        {
            // The server is told to write its port to this same file, and the variable is set
            // before the session below is created.
            string portFile = Path.Combine(Directory.CreateDirectory(Dir).FullName, ".portInUse");
            Environment.SetEnvironmentVariable("WORKSPACE_PROXY_FILE", portFile);
            // The server's dll path comes from the assembly metadata entry keyed "StandInServer";
            // Single throws when it is missing or present twice, which fails the fixture before
            // any test runs.
            string dll = typeof(ComJobsFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StandInServer").Value;
            // HTTP port 0 lets the operating system pick a free port, so the real port is known
            // only through the port file.
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --http-port 0 --https-port -1 --port-file \"{portFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected and read asynchronously, so the child's output is
            // drained and its pipe does not fill.
            server.BeginOutputReadLine();
            int port = 0;
            // Polls every 100 ms, up to 200 times (about 20 seconds); a missing file or a partly
            // written, unparsable content leaves port at 0, and the loop tries again.
            for (int i = 0; i < 200 && port == 0; i++)
            {
                Thread.Sleep(100);
                port = File.Exists(portFile) && int.TryParse(File.ReadAllText(portFile).Trim(), out int p) ? p : 0;
            }
            string config = Path.Combine(Dir, "meltano-data.config.json");
            // Makes "workspace" the desktop default, with the app key and a one-port list, and
            // LD_LIB_CONFIG_FILE points the library at this file.
            File.WriteAllText(config, "{\"sessions\":{\"desktop\":{\"default\":\"workspace\",\"workspace\":{\"app-key\":\"standin-app-key\",\"ports\":[" + port + "]}}}}");
            Environment.SetEnvironmentVariable("LD_LIB_CONFIG_FILE", config);
            Session = new WorkspaceSession();
            Session.OpenSession();
        }

        public WorkspaceSession Session { get; }

        public Application App { get; } = new ApplicationClass();

        /// <summary>
        /// Each call adds a workbook and returns its first sheet; Excel's interop collections start
        /// at index 1.
        /// </summary>
        public Worksheet NewSheet() => App.Workbooks.Add().Worksheets[1];

        /// <summary>
        /// The session is closed while the server still runs; the server is then killed and waited
        /// for before the folder with the port file and config is deleted.
        /// </summary>
        public void Dispose()
        {
            Session.CloseSession();
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The COM classes (MarketPrice, HistoricalPricing, FundamentalAndReference, RDPSearch) called as a macro calls
    /// them, writing into the Excel stand-in. Expected values come from the stand-in's data files (stubs/Server/data):
    /// historical.json, datagrid.json, search.json, instruments.json.
    /// </summary>
    public class ComJobsTests : IClassFixture<ComJobsFixture>
    {
        private readonly ComJobsFixture fx;

        public ComJobsTests(ComJobsFixture fx)
        {
            this.fx = fx;
            // Each test instance checks the shared session first, so a failed open shows up as
            // this assertion rather than as wrong cell values.
            Assert.True(fx.Session.IsSessionActive);
        }

        /// <summary>
        /// Flattens the range's 2-D Value in row-major order: "A1:C2" yields A1, B1, C1, A2, B2,
        /// C2, which lets one call compare two rows.
        /// </summary>
        private static object[] Row(Worksheet ws, string address) => ((object[,])ws.Range[address].Value).Cast<object>().ToArray();

        /// <summary>
        /// Builds a local DateTime on the fixed day that every expected bar timestamp below falls
        /// on.
        /// </summary>
        private static DateTime Jan10(int hour, int minute, int second = 0) => new DateTime(2025, 1, 10, hour, minute, second);

        [Fact]
        public void MarketPriceSnapshotFillsTheGridAndShowsNAForMissingFields()
        {
            Worksheet ws = fx.NewSheet();
            // Instruments come as one "; "-separated string and fields as an object array that
            // includes one unknown field; anchoring at B2 puts the titles on row 2 and the
            // instruments from row 3.
            IDataContainer data = new MarketPrice().DisplayCell(ws.Range["B2"]).GetData("IBM.N; VOD.L", new object[] { "DSPLY_NAME", "BID", "ASK", "NO_SUCH_FLD" }, null);

            Assert.Equal(new object[] { "Instrument", "DSPLY_NAME", "BID", "ASK", "NO_SUCH_FLD" }, Row(ws, "B2:F2"));
            Assert.Equal(new object[] { "IBM.N", "IBM CORP" }, Row(ws, "B3:C3"));
            Assert.Equal(new object[] { "VOD.L", "VODAFONE GROUP" }, Row(ws, "B4:C4"));
            // For IBM.N only a range for BID and ASK above BID are checked, not exact prices.
            Assert.InRange((double)ws.Range["D3"].Value, 180.0, 191.0);
            Assert.True(ws.Range["E3"].Value > ws.Range["D3"].Value);
            Assert.Equal("#N/A", ws.Range["F4"].Value);
            // The container's array is zero-based and includes the title row and the Instrument
            // column, so [2,2] is VOD.L's BID, the value written to D4.
            Assert.Equal(((object[,])data.Data)[2, 2], ws.Range["D4"].Value);
            Assert.Empty((IErrorCell[])data.Errors);
        }

        [Fact]
        public void UnknownInstrumentGetsNAWithItsStatusAsComment()
        {
            Worksheet ws = fx.NewSheet();
            // Here the separator is a comma and the single field is a plain string; the unknown
            // instrument is listed first.
            IDataContainer data = new MarketPrice().DisplayCell(ws.Range["A1"]).GetData("BAD.X, IBM.N", "BID", null);

            Assert.Equal(new object[] { "BAD.X", "#N/A" }, Row(ws, "A2:B2"));
            Assert.Contains("Code: NotFound", ws.Range["A2"].Comment.Text());
            Assert.IsType<double>(ws.Range["B3"].Value);
            IErrorCell error = Assert.Single((IErrorCell[])data.Errors);
            // Row and column are zero-based and counted from the display cell: A2 is row 1, column
            // 0 from A1.
            Assert.Equal(("BAD.X", 1, 0), (error.item, error.row, error.column));
        }

        [Fact]
        public void MarketPriceStreamRefreshesTheRowsAsUpdatesArrive()
        {
            Worksheet ws = fx.NewSheet();
            var mp = new MarketPrice();
            var refreshed = new ConcurrentQueue<string>();
            var bids = new ConcurrentQueue<object>();
            var sheetUpdated = new ManualResetEventSlim();
            // Queues IBM.N's BID from each refresh or update, and null for any other item, so the
            // sheet's final value can be matched against what the callbacks saw.
            void Collect(string item, object tuples)
            {
                bids.Enqueue(((IMarketDataTuple[])tuples).Where(t => item == "IBM.N" && t.Key == "BID").Select(t => t.Value).FirstOrDefault());
            }
            mp.RefreshCb += (item, tuples) => { refreshed.Enqueue(item); Collect(item, tuples); };
            mp.UpdateCb += Collect;
            // The stream is closed after the first worksheet write, waited for up to 10 seconds.
            mp.WorksheetUpdateCb += count => sheetUpdated.Set();

            mp.DisplayCell(ws.Range["A1"]).OpenStream("IBM.N, EUR=", "BID, ASK", null);
            Assert.True(mp.IsStreamActive);
            Assert.True(sheetUpdated.Wait(10000));
            mp.CloseStream();

            Assert.False(mp.IsStreamActive);
            // Sorted before comparing because the two refreshes can arrive in either order; the
            // equality shows each instrument got exactly one.
            Assert.Equal(new[] { "EUR=", "IBM.N" }, refreshed.OrderBy(i => i));
            Assert.Equal(new object[] { "Instrument", "BID", "ASK" }, Row(ws, "A1:C1"));
            Assert.Equal(new object[] { "IBM.N", "EUR=" }, Row(ws, "A2:A3"));
            // The final B2 must equal one of the BIDs delivered to a callback, without fixing
            // which one.
            Assert.Contains((object)ws.Range["B2"].Value, bids);
        }

        [Fact]
        public void HistoricalSummaryWritesTheDailyBarsBetweenStartAndEnd()
        {
            Worksheet ws = fx.NewSheet();
            // SORT:asc puts the oldest bar first; four daily rows fill A2:A5, and an empty A6
            // shows that nothing past the end day is written.
            new HistoricalPricing().Fields("TRDPRC_1, ACVOL_UNS").Interval(IntervalEnum.P1D).Start(new DateTime(2025, 1, 2)).End(new DateTime(2025, 1, 7))
                .DisplayMode("SORT:asc").DisplayCell(ws.Range["A1"]).GetData("IBM.N");

            Assert.Equal(new object[] { "Instrument", "DATE", "TRDPRC_1", "ACVOL_UNS" }, Row(ws, "A1:D1"));
            Assert.Equal(new object[] { "IBM.N", new DateTime(2025, 1, 2), 185.02, 3012500.0 }, Row(ws, "A2:D2"));
            Assert.Equal(new object[] { "IBM.N", new DateTime(2025, 1, 7), 184.48, 2498700.0 }, Row(ws, "A5:D5"));
            Assert.Null(ws.Range["A6"].Value);
        }

        [Fact]
        public void MergeGridPutsEachInstrumentsTradesSideBySide()
        {
            Worksheet ws = fx.NewSheet();
            // With GRIDFORMAT:merge each instrument gets its own column block, with its name
            // repeated on row 1 and its titles on row 2; NBROWS:2 limits each block to two trades.
            new HistoricalPricing().Fields("TRDPRC_1, TRDVOL_1").RequestMode("INTERVAL:TAS NBROWS:2 TIMEZONE:local GRIDFORMAT:merge")
                .DisplayCell(ws.Range["A1"]).GetData("IBM.N, VOD.L");

            Assert.Equal(new object[] { "IBM.N", "IBM.N", "IBM.N", "VOD.L", "VOD.L", "VOD.L" }, Row(ws, "A1:F1"));
            Assert.Equal(new object[] { "Timestamp (local)", "TRDPRC_1", "TRDVOL_1", "Timestamp (local)", "TRDPRC_1", "TRDVOL_1" }, Row(ws, "A2:F2"));
            // Each block in its exchange's zone (TR.MASOperatingTZ): New York for IBM.N, London (UTC in January) for VOD.L.
            Assert.Equal(new object[] { Jan10(9, 42, 40), 185.65, 100.0, Jan10(14, 36, 45), 68.68, 6000.0 }, Row(ws, "A3:F3"));
            Assert.Equal(new object[] { Jan10(9, 42, 20), 185.64, 200.0, Jan10(14, 35, 20), 68.72, 4000.0 }, Row(ws, "A4:F4"));
        }

        [Fact]
        public void BlendGridLinesUpBarsByTimeInTheRequestedZone()
        {
            Worksheet ws = fx.NewSheet();
            // With blend, all instruments share one timestamp column, with A1 left empty above it;
            // rows run newest first, and NULL:na writes #N/A where an instrument has no bar at
            // that time, as VOD.L at 15:40.
            new HistoricalPricing().Fields("TRDPRC_1").RequestMode("INTERVAL:5M NBROWS:3 TIMEZONE:CET GRIDFORMAT:blend").DisplayMode("NULL:na")
                .DisplayCell(ws.Range["A1"]).GetData("IBM.N, VOD.L");

            Assert.Equal(new object[] { null, "IBM.N", "VOD.L", "Timestamp (CET)", "TRDPRC_1", "TRDPRC_1" }, Row(ws, "A1:C2"));
            Assert.Equal(new object[] { Jan10(15, 40), 185.65, "#N/A" }, Row(ws, "A3:C3"));
            Assert.Equal(new object[] { Jan10(15, 35), 185.63, 68.68 }, Row(ws, "A4:C4"));
            Assert.Equal(new object[] { Jan10(15, 30), 185.55, 68.7 }, Row(ws, "A5:C5"));
        }

        [Fact]
        public void HistoricalStreamRotatesTheGridAsNewBarsArrive()
        {
            Worksheet ws = fx.NewSheet();
            var hp = new HistoricalPricing();
            int inserts = 0;
            // The count is kept with Interlocked and read with Volatile.Read, because the callback
            // may run on a thread other than the test's.
            hp.InsertCb += (item, data) => Interlocked.Increment(ref inserts);

            hp.Fields("TRDPRC_1, NUM_MOVES, ACVOL_UNS").RequestMode("INTERVAL:1M NBROWS:3 TIMEZONE:UTC").DisplayCell(ws.Range["A1:C3"])
                .OpenStream("IBM.N", null, "FRQ:STREAM");
            Assert.True(hp.IsStreamActive);
            // The live trades update the 14:42 bar, then open the 14:43 and 14:44 bars.
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref inserts) == 3, 10000));
            hp.CloseStream();

            Assert.False(hp.IsStreamActive);
            // Rows run newest first: three inserts leave exactly NBROWS:3 bars in A2:A4, and A5
            // stays empty as the grid rotates.
            Assert.Equal(new object[] { "IBM.N", Jan10(14, 44), 185.72, 1.0, 400.0 }, Row(ws, "A2:E2"));
            Assert.Equal(new object[] { "IBM.N", Jan10(14, 43), 185.6, 2.0, 300.0 }, Row(ws, "A3:E3"));
            Assert.Equal(new object[] { "IBM.N", Jan10(14, 42), 185.7, 3.0, 600.0 }, Row(ws, "A4:E4"));
            Assert.Null(ws.Range["A5"].Value);
        }

        [Fact]
        public void BlendStreamRotatesTheGridAndWritesUpdatesUnderTheirTitles()
        {
            Worksheet ws = fx.NewSheet();
            var hp = new HistoricalPricing();
            int inserts = 0;
            hp.InsertCb += (item, data) => Interlocked.Increment(ref inserts);

            hp.Fields("TRDPRC_1, NUM_MOVES").RequestMode("INTERVAL:1M NBROWS:3 TIMEZONE:UTC GRIDFORMAT:blend").DisplayCell(ws.Range["A1"])
                .OpenStream("IBM.N", null, "FRQ:STREAM");
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref inserts) == 3, 10000));
            hp.CloseStream();

            // The updates of the 14:42 and 14:43 bars land in their rows before the next bar is inserted above them.
            Assert.Equal(new object[] { Jan10(14, 44), 185.72, 1.0 }, Row(ws, "A3:C3"));
            Assert.Equal(new object[] { Jan10(14, 43), 185.6, 2.0 }, Row(ws, "A4:C4"));
            Assert.Equal(new object[] { Jan10(14, 42), 185.7, 3.0 }, Row(ws, "A5:C5"));
        }

        [Fact]
        public void FundamentalAndReferenceWritesTitlesValuesAndErrorComments()
        {
            Worksheet ws = fx.NewSheet();
            // Expected cells below are two flattened rows; VOD.L's employee count is #N/A with a
            // comment naming the instrument and field, and it is the only error returned.
            IDataContainer data = new FundamentalAndReference().DisplayCell(ws.Range["A1"])
                .GetData("IBM.N, VOD.L", new object[] { "TR.Revenue", "TR.EmployeesCount" }, "Scale=6");

            Assert.Equal(new object[] { "Instrument", "Revenue", "Number of Employees" }, Row(ws, "A1:C1"));
            Assert.Equal(new object[] { "IBM.N", 61860.0, 0.2822, "VOD.L", 36717.0, "#N/A" }, Row(ws, "A2:C3"));
            Assert.Contains("VOD.L / TR.EmployeesCount", ws.Range["C3"].Comment.Text());
            Assert.Equal("VOD.L", Assert.Single((IErrorCell[])data.Errors).item);
        }

        [Fact]
        public void SearchKeepsTheAssetClassFilterAndAddsTheCriteria()
        {
            var search = new RDPSearch();

            // NBROWS:5 with SORT:RIC:desc returns both matches in descending RIC order; the second
            // call adds an ExchangeCode filter after "; " that narrows the result to one.
            Assert.Equal(new[] { "IBM.N", "IBM.DE" }, (string[])search.GetData(AssetClassEnum.EQUITY, "query=International", "NBROWS:5 SORT:RIC:desc"));
            Assert.Equal(new[] { "IBM.N" }, (string[])search.GetData(AssetClassEnum.EQUITY, "query=International; ExchangeCode eq 'NYS'"));
        }

        [Fact]
        public void RequestModeReadsEachKeyAndRefusesOthers()
        {
            var mode = new RequestMode();
            // Reads space-separated KEY:VALUE pairs into typed properties; SORT, which DisplayMode
            // accepts above, is refused here, as is a token with no colon.
            mode.ParseInput("NBROWS:5 INTERVAL:TAS TIMEZONE:CET GRIDFORMAT:merge");

            Assert.Equal((5, "TAS", "CET", "merge"), (mode.Count, mode.Interval, mode.Timezone, mode.Gridformat));
            Assert.Throws<COMException>(() => mode.ParseInput("NBROWS:5 SORT:asc"));
            Assert.Throws<COMException>(() => mode.ParseInput("NBROWS:5 merge"));
        }

        [Fact]
        public void CountThatIsNotPositiveIsRefused()
        {
            // Both Count(0) and NBROWS:-2 are refused, but the exact message is checked only for
            // Count.
            Assert.Equal("Count value must be > 0", Assert.Throws<COMException>(() => new HistoricalPricing().Count(0)).Message);
            Assert.Throws<COMException>(() => new HistoricalPricing().RequestMode("NBROWS:-2"));
        }
    }
}
