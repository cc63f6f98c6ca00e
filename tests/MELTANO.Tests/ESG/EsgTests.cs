/*
 * Checks the ESG content against the session the fixture supplies. One test reads the latest
 * period for each instrument, together with the per-row errors of an unknown code. The other reads
 * score changes and directions, and checks that the closure set on the definition reaches the page
 * callback.
 */
using System;
using System.Linq;
using MELTANO.Data.Content.ESG;
using MELTANO.Data.Core;
using MELTANO.Tests.Core;
using Xunit;

namespace MELTANO.Tests.ESG
{
    public class EsgTests : IClassFixture<DataStandIn>
    {
        private readonly ISession _session;

        public EsgTests(DataStandIn standIn)
        {
            _session = standIn.Session;
        }

        [Fact]
        public void Basic_GetData_GivesTheLatestPeriodPerInstrument()
        {
            var response = Basic.Definition("MSFT.O", "NOSUCH.X").GetData(_session);

            Assert.True(response.IsSuccess);
            var table = response.Data.Table;
            Assert.Equal(new DateTime(2023, 6, 30), table.Rows[0]["periodenddate"]);
            Assert.Equal(81.25, table.Rows[0]["ESGScore"]);
            Assert.Equal("NOSUCH.X", response.Data.Records[1].Universe.Instrument);
            // Errors name the row they belong to. The unknown code sits at row 1 and accounts for
            // six of them, while row 0 still gets its data.
            Assert.Equal(6, response.Data.Errors.Count(e => (int)e["row"] == 1));
        }

        [Fact]
        public void DirScores_GetData_GivesTheChangeAndDirectionFromThePreviousPeriod()
        {
            object closure = null;
            // The callback stores the closure it receives, so the last assert can compare it with
            // the value given to Closure.
            var response = DirScores.Definition().Universe("IBM.N", "MSFT.O", "VOD.L").Closure("c")
                .GetData(_session, (r, p, s) => closure = p.Closure);

            var rows = response.Data.Table.Rows;
            Assert.Equal(new object[] { 2.75, "up", true }, new[] { rows[0]["ESGScoreChange"], rows[0]["ESGDirection"], rows[0]["ControversyFlag"] });
            Assert.Equal(new object[] { -3.35, "down", false }, new[] { rows[1]["ESGScoreChange"], rows[1]["ESGDirection"], rows[1]["ControversyFlag"] });
            // The third instrument has no direction, so its table cell holds DBNull rather than
            // null.
            Assert.Equal(DBNull.Value, rows[2]["ESGDirection"]);
            Assert.Equal("c", closure);
        }
    }
}
