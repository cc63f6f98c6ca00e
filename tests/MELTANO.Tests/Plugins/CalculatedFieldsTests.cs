/*
 * Checks that CalculatedFieldsManager turns a list of requested names into the source fields to
 * subscribe to, builds calculated values from a full Refresh message, and then emits changed
 * values from later Update messages. The manager is stateful: a Refresh records which source field
 * won each calculated field, and later updates are judged against that choice. The tests show that
 * an INST_PHASE of 1 takes TRDPRC_1 and falls back to HST_CLOSE when TRDPRC_1 is absent. They also
 * show that an INST_PHASE of 2 takes HST_CLOSE even when TRDPRC_1 is present.
 */
using System.Linq;
using MELTANO.Data.Plugins;
using MELTANO.Data.Plugins.Core.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELTANO.Tests.Plugins
{
    public class CalculatedFieldsTests
    {
        /// <summary>
        /// Builds a message with the given Type, a fixed ID of 5 and a Fields object, made by
        /// serialising the anonymous object to JSON text and parsing it back.
        /// </summary>
        private static JObject Msg(string type, object fields) =>
            new JObject { ["Type"] = type, ["ID"] = 5, ["Fields"] = JObject.Parse(JObject.FromObject(fields).ToString()) };

        [Fact]
        public void FiltersRefreshAndUpdateOfCalculatedFields()
        {
            // DSPLY_NAME is a plain field mixed in with calculated ones, and it comes back
            // unchanged in the refreshed Fields.
            var manager = new CalculatedFieldsManager(new[] { "CF_LAST", "CF_BID", "DSPLY_NAME" });

            var filters = manager.GetAllFilters().OrderBy(f => f).ToArray();
            // The filters are the source fields the requested names need, not the names
            // themselves, and the sort makes the comparison independent of the manager's ordering.
            Assert.Equal(new[] { "BID", "DSPLY_NAME", "HST_CLOSE", "INST_PHASE", "TRDPRC_1" }, filters);

            var refresh = Msg("Refresh", new { TRDPRC_1 = 10.5, HST_CLOSE = 9.0, BID = 10.4, DSPLY_NAME = "IBM", INST_PHASE = 1 });
            // The Fields object is replaced by the calculated fields while Type is kept, so
            // source-only fields such as TRDPRC_1 are absent from the merged result.
            var merged = JObjectHelper.ReplaceFieldsJToken(refresh, manager.RefreshCalculatedFields(refresh));
            Assert.Equal("Refresh", (string)merged["Type"]);
            Assert.True(JToken.DeepEquals(JObject.FromObject(new { CF_LAST = 10.5, CF_BID = 10.4, DSPLY_NAME = "IBM" }), merged["Fields"]));

            // A delta carrying only BID yields only CF_BID, and CF_LAST and DSPLY_NAME are
            // omitted.
            var update = manager.UpdateCalculatedFields(Msg("Update", new { BID = 10.6 }));
            Assert.True(JToken.DeepEquals(JObject.FromObject(new { CF_BID = 10.6 }), update));
        }

        [Fact]
        public void FirstMatchingRuleWins()
        {
            var manager = new CalculatedFieldsManager(new[] { "CF_LAST" });
            var fields = manager.RefreshCalculatedFields(Msg("Refresh", new { TRDPRC_1 = 10.5, HST_CLOSE = 9.0, INST_PHASE = 2 }));
            Assert.Equal(9.0, (double)fields["CF_LAST"]);
        }

        [Fact]
        public void FirstNonNullMapperWins()
        {
            var manager = new CalculatedFieldsManager(new[] { "CF_LAST" });
            var fields = manager.RefreshCalculatedFields(Msg("Refresh", new { HST_CLOSE = 9.0, INST_PHASE = 1 }));
            Assert.Equal(9.0, (double)fields["CF_LAST"]);
        }

        [Fact]
        public void UpdateEmitsOnlyWhenDeltaTouchesTheWinningField()
        {
            var manager = new CalculatedFieldsManager(new[] { "CF_LAST" });
            manager.RefreshCalculatedFields(Msg("Refresh", new { TRDPRC_1 = 10.5, HST_CLOSE = 9.0, INST_PHASE = 1 }));

            // After the Refresh, TRDPRC_1 is the winner for CF_LAST, so a change to HST_CLOSE
            // gives an empty object, while a change to TRDPRC_1 gives the new 11.0.
            Assert.False(manager.UpdateCalculatedFields(Msg("Update", new { HST_CLOSE = 9.5 })).HasValues);
            Assert.Equal(11.0, (double)manager.UpdateCalculatedFields(Msg("Update", new { TRDPRC_1 = 11.0 }))["CF_LAST"]);
        }
    }
}
