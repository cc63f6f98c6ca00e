using System.Linq;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using MELTANO.Tests.Core;
using Xunit;

namespace MELTANO.Tests.Data
{
    /// <summary>
    /// IClassFixture gives this class one DataStandIn, created before its first test and disposed
    /// after its last.
    /// </summary>
    public class DataGridTests : IClassFixture<DataStandIn>
    {
        private readonly DataStandIn _standIn;
        private readonly ISession _session;

        public DataGridTests(DataStandIn standIn)
        {
            _standIn = standIn;
            _session = standIn.Session;
        }

        [Fact]
        public void FundamentalAndReference_Platform_RecordsTableAndErrorsForAnUnknownInstrument()
        {
            var response = FundamentalAndReference.Definition()
                .Universe("IBM.N", "NOSUCH.X", "VOD.L")
                .Fields("TR.CommonName", "TR.PriceClose", "TR.MASOperatingTZ", "TR.EmployeesCount")
                .Parameters(new JObject { ["Scale"] = 3 })
                .GetData(_session);

            Assert.True(response.IsSuccess);
            var records = response.Data.Records;
            // Records keep the requested universe order, including the unknown instrument.
            Assert.Equal(new[] { "IBM.N", "NOSUCH.X", "VOD.L" }, records.Select(r => r.Universe.Instrument));
            Assert.Equal("IBM Corp", records[0].Universe.CommonName);
            // Column 0 of a row holds the instrument and the requested fields follow in order, so
            // column 3 is TR.MASOperatingTZ, the third field; Fields[3] is titled to match.
            Assert.Equal("Europe/London", (string)records[2].Data[0][3]);
            Assert.Equal("Operating Time Zone", (string)records[0].Fields[3]["title"]);

            var table = response.Data.Table;
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal(0.18542, table.Rows[0]["TR.PriceClose"]);
            // The unknown instrument's missing price is DBNull in the table, not a thrown error.
            Assert.Equal(System.DBNull.Value, table.Rows[1]["TR.PriceClose"]);

            // Row 1 is unknown in every field; VOD.L has no employee count.
            var errors = response.Data.Errors.Select(e => ((int)e["row"], (int)e["col"], (string)e["message"])).ToList();
            // Rows and columns follow the same layout: row 1 is NOSUCH.X, with one error for each
            // field column 1–4, and (2, 4) is VOD.L's employee count in column 4.
            Assert.Equal(new[] { (1, 1), (1, 2), (1, 3), (1, 4), (2, 4) }, errors.Select(e => (e.Item1, e.Item2)));
            Assert.Equal("Unknown instrument", errors[0].Item3);
            Assert.Equal("No value for this instrument and field", errors[4].Item3);
        }

        [Fact]
        public async Task FundamentalAndReference_TicketReply_IsPolledUntilTheDataComes()
        {
            // TRI.N is flagged in the stand-in's data: the first reply is a ticket only.
            IDataGridDefinitionParams seen = null;
            var response = await FundamentalAndReference.Definition("TRI.N", "MSFT.O")
                .Fields("TR.Revenue")
                .GetDataAsync(_session, (r, p, s) => seen = p);

            Assert.True(response.IsSuccess);
            // After polling, Raw holds the resolved data and has no "responses" key; the table
            // rows keep the TRI.N, MSFT.O order.
            Assert.Null(response.Data.Raw["responses"]);
            Assert.Equal(new[] { 7258000000.0, 245122000000.0 }, response.Data.Table.Rows.Cast<System.Data.DataRow>().Select(r => (double)r["TR.Revenue"]));
            Assert.Equal(new[] { "TRI.N", "MSFT.O" }, seen.Universe);
        }

        [Fact]
        public async Task FundamentalAndReference_Desktop_PostsTheUdfEnvelopeAndPollsItsTicket()
        {
            var config = JObject.Parse($@"{{ ""sessions"": {{ ""desktop"": {{ ""default"": ""workspace"", ""workspace"": {{
                ""app-key"": ""standin-app-key"", ""ports"": [ {_standIn.Server.HttpPort} ], ""supress-default-setup"": true,
                ""apis"": {{ ""data"": {{ ""datagrid"": {{ ""async_retry_time_in_ms"": 20 }} }} }} }} }} }} }}");
            using var session = DesktopSession.Definition(config).GetSession();
            Assert.Equal(MELTANO.Data.Core.Session.State.Opened, await session.OpenAsync());

            // TRI.N makes the proxy answer with a ticket first.
            var response = await FundamentalAndReference.Definition("IBM.N", "NOSUCH.X", "TRI.N")
                .Fields("TR.MASOperatingTZ", "TR.PriceClose")
                .GetDataAsync(session);

            Assert.True(response.IsSuccess);
            // On the desktop path the reply is wrapped as responses[0].data, with one row for each
            // of the three instruments.
            Assert.Equal(3, ((JArray)response.Data.Raw.SelectToken("responses[0].data")).Count);
            var records = response.Data.Records;
            // The titles start with "Instrument" and then list the two requested fields in order.
            Assert.Equal(new[] { "Instrument", "Operating Time Zone", "Price Close" }, records[0].Fields.Select(f => (string)f["title"]));
            // Row 2 is TRI.N, whose data arrives only after the ticket has been polled; column 1
            // is its time zone.
            Assert.Equal("America/Toronto", (string)records[2].Data[0][1]);
            // Only NOSUCH.X, row 1, has errors, one in each field column.
            Assert.Equal(new[] { (1, 1), (1, 2) }, response.Data.Errors.Select(e => ((int)e["row"], (int)e["col"])));
        }
    }
}
