using System.Linq;
using MELTANO.Data.Content.SearchService;
using MELTANO.Data.Core;
using MELTANO.Tests.Core;
using Xunit;

namespace MELTANO.Tests.Searching
{
    public class SearchTests : IClassFixture<HttpStandIn>
    {
        private readonly ISession _session;

        public SearchTests(HttpStandIn standIn)
        {
            _session = standIn.Session;
        }

        [Fact]
        public void Search_QueryInAView_GivesTotalHitsNavigatorsWarningsAndTable()
        {
            // The COM library's start: the explore default, then the asset class view.
            var response = Search.Definition(Search.ExploreView.Entities).View(Search.View.EquityQuotes)
                .Query("international business")
                .Select("RIC, DocumentTitle, NoSuchProperty")
                .Navigators("ExchangeName")
                .GetData(_session);

            Assert.True(response.IsSuccess);
            var data = response.Data;
            Assert.Equal(3, data.Total);
            Assert.Equal(new[] { "IBM.N", "IBM.DE", "IBMX.N^K21" }, data.Hits.Select(h => (string)h["RIC"]));
            // Hits keep only the selected properties that exist, in the order they were selected.
            Assert.Equal(new[] { "RIC", "DocumentTitle" }, data.Hits[0].Properties().Select(p => p.Name));
            // The unknown selected property produces exactly one warning that names it.
            Assert.Contains("NoSuchProperty", Assert.Single(data.Warnings));
            var buckets = data.Navigators["ExchangeName"]["Buckets"];
            // Each navigator bucket pairs a label with a count, and NYSE Consolidated covers two
            // of the three hits.
            Assert.Equal(("NYSE Consolidated", 2), ((string)buckets[0]["Label"], (int)buckets[0]["Count"]));
            Assert.Equal(3, data.Table.Rows.Count);
            // Table rows follow hit order, so row 1 is the second hit.
            Assert.Equal("IBM.DE", data.Table.Rows[1]["RIC"]);
        }

        [Fact]
        public void Search_FilterOrderSkipTop_ApplyInThatOrder_AndTotalCountsAllMatches()
        {
            var response = Search.Definition(Search.View.SearchAll)
                .Filter("AssetState eq 'AC' and (ExchangeCode eq 'NYS' or ExchangeCode eq 'NAQ')")
                .OrderBy("Price desc")
                .Skip(1)
                .Top(2)
                .Select("RIC,Price")
                .GetData(_session);

            Assert.True(response.IsSuccess);
            // Total counts all four matches, while Skip(1) and Top(2) limit only the returned
            // hits.
            Assert.Equal(4, response.Data.Total);
            // After sorting by descending Price, skipping one leaves the second and third
            // highest-priced matches.
            Assert.Equal(new[] { "AAPL.OQ", "IBM.N" }, response.Data.Hits.Select(h => (string)h["RIC"]));
        }

        [Fact]
        public void Search_InvalidFilter_IsAnErrorWithoutData()
        {
            // The filter uses "=" where the other test uses "eq", and the service rejects it.
            var response = Search.Definition(Search.View.EquityQuotes).Filter("AssetState = 'AC'").GetData(_session);

            Assert.False(response.IsSuccess);
            // A failed search carries no Data, so the status must be read from HttpStatus.
            Assert.Null(response.Data);
            Assert.Equal(400, (int)response.HttpStatus["HTTPStatusCode"]);
        }
    }
}
