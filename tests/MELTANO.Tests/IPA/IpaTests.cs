/*
 * Tests instrument pricing analytics against the fixture's session. It covers pricing whole option
 * universes with GetData, and streaming the same request with updates merged into a cache. It also
 * covers the typed option, FX option and bond builders, the JSON those builders serialize, and the
 * failure paths for an empty universe. EtiOption builds the raw universe items that the
 * request-level tests send. Expected values follow from plain payoff arithmetic, worked through in
 * the comments below.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.IPA;
using MELTANO.Data.Core;
using static MELTANO.Data.Delivery.Stream.Stream;
using Newtonsoft.Json.Linq;
using MELTANO.Tests.Core;
using Xunit;

namespace MELTANO.Tests.IPA
{
    public class IpaTests : IClassFixture<SessionStandIn>
    {
        private readonly ISession _session;

        public IpaTests(SessionStandIn standIn)
        {
            _session = standIn.Session;
        }

        private static JObject EtiOption(string code, double? underlyingPrice = null)
        {
            // Builds one option universe item keyed by instrument code. pricingParameters is added
            // only when an underlying price is given; without one the price is left open, which
            // the stream test relies on to see the second row move.
            var item = new JObject
            {
                ["instrumentType"] = "Option",
                ["instrumentDefinition"] = new JObject { ["underlyingType"] = "Eti", ["instrumentCode"] = code }
            };
            if (underlyingPrice != null)
            {
                item["pricingParameters"] = new JObject { ["underlyingPrice"] = underlyingPrice };
            }
            return item;
        }

        [Fact]
        public void FinancialContracts_GetData_PricesEachUniverseItem()
        {
            var request = new JObject
            {
                ["fields"] = new JArray("InstrumentCode", "Strike", "IntrinsicValue", "MarketValueInDealCcy"),
                ["universe"] = new JArray(EtiOption("IBMC180.U", 200), EtiOption("IBMP190.U", 200))
            };

            // The order of the fields array fixes the order of the table's columns.
            var response = FinancialContracts.Definition(request).GetData(_session);

            Assert.True(response.IsSuccess);
            var table = response.Data.Table;
            Assert.Equal(new[] { "InstrumentCode", "Strike", "IntrinsicValue", "MarketValueInDealCcy" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            // The call has strike 180 and the underlying is set at 200, so the intrinsic value is
            // 200 - 180 = 20.
            Assert.Equal(20.0, table.Rows[0]["IntrinsicValue"]);
            Assert.Equal(2000.0, table.Rows[0]["MarketValueInDealCcy"]);
            // The put has strike 190 and the underlying is at 200, so the intrinsic value is
            // max(0, 190 - 200) = 0.
            Assert.Equal(0.0, table.Rows[1]["IntrinsicValue"]);
        }

        [Fact]
        public async Task FinancialContracts_GetStream_MergesUpdatesByIndexIntoTheCache()
        {
            var request = new JObject
            {
                ["fields"] = new JArray("InstrumentCode", "UnderlyingPrice", "IntrinsicValue"),
                ["universe"] = new JArray(EtiOption("IBMC180.U", 185), EtiOption("IBMP190.U"))
            };
            JArray response = null;
            var updates = new BlockingCollection<JArray>();
            // OnResponse receives the first full table and OnUpdate receives each later delta. The
            // stream also keeps a cache into which the deltas are merged by row index.
            var stream = FinancialContracts.Definition(request).GetStream(_session)
                .OnResponse((data, s) => response = data)
                .OnUpdate((delta, s) => updates.Add(delta));

            Assert.Equal(State.Opened, await stream.OpenAsync());
            // Column 1 is UnderlyingPrice, so row 0 echoes the 185 fixed in its pricing
            // parameters.
            Assert.Equal(185.0, (double)response[0][1]);

            // Row 0 has a fixed underlying price, so only row 1 (IBM.N from the market) moves.
            Assert.True(updates.TryTake(out var delta, TimeSpan.FromSeconds(15)));
            // An empty row in a delta means that row did not change, and the cached row keeps its
            // old values.
            Assert.Empty(delta[0]);
            var cached = stream.GetCacheSnapshot;
            Assert.Equal(185.0, (double)cached[0][1]);
            // A non-empty delta row replaces the cached row at the same index, so the two match
            // token for token.
            Assert.True(JToken.DeepEquals(delta[1], cached[1]));
            // The cached put keeps max(0, 190 - underlying) in its IntrinsicValue column, to six
            // decimals, whatever price the update brought.
            Assert.Equal(Math.Max(0, 190 - (double)delta[1][1]), (double)cached[1][2], 6);

            await stream.CloseAsync();
            Assert.Equal(State.Closed, stream.OpenState);
        }

        [Fact]
        public void OptionEti_GetData_ReturnsRequestedFieldsAndOutputs()
        {
            var response = OptionEti.Definition("IBMC180.U")
                .Fields("InstrumentCode", "Strike", "UnderlyingPrice", "IntrinsicValue")
                .Outputs(FinancialContracts.Output.Headers, FinancialContracts.Output.Data)
                .PricingParams(OptionEti.PricingDefinition().UnderlyingPrice(195))
                .GetData(_session);

            Assert.True(response.IsSuccess);
            var raw = (JObject)response.Data.Raw;
            Assert.Null(raw["statuses"]);
            // With only Headers and Data asked as outputs, the raw reply has no statuses entry,
            // and each data row keeps the order given to Fields.
            Assert.True(JToken.DeepEquals(new JArray("IBMC180.U", 180.0, 195.0, 15.0), raw["data"][0]));
        }

        [Fact]
        public void OptionFx_GetData_PricesFromTheGivenSpot()
        {
            var response = OptionFx.Definition()
                .FxCrossCode("EURUSD")
                .CallPut(FinancialContracts.CallPut.Put)
                .Strike(1.0)
                .NotionalAmount(1000000)
                .Tenor("3M")
                .PricingParams(OptionFx.PricingDefinition().FxSpotObject(OptionFx.BidAskMidDefinition().Mid(0.95)))
                .Fields("FxCrossCode", "EndDate", "IntrinsicValue", "MarketValueInDealCcy")
                .GetData(_session);

            Assert.True(response.IsSuccess);
            var row = response.Data.Table.Rows[0];
            Assert.Equal("2025-04-10", row["EndDate"]);
            // A put with strike 1.0 against a mid spot of 0.95 has an intrinsic value of 1.0 -
            // 0.95 = 0.05 per unit. On the 1,000,000 notional that is a market value of 50,000 in
            // deal currency; each figure is checked to a tolerance.
            Assert.Equal(0.05, (double)row["IntrinsicValue"], 8);
            Assert.Equal(50000.0, (double)row["MarketValueInDealCcy"], 4);
        }

        [Fact]
        public void Bond_GetData_DiscountsCashFlowsAtTheGivenYield()
        {
            // A local function that prices the same bond at the given yield, with price rounding
            // set to Two, and reads its clean price from the first row.
            double CleanPrice(double yield) => (double)Bond.Definition("ZZ0000000025")
                .Fields("InstrumentCode", "CleanPrice", "YieldPercent")
                .PricingParams(Bond.PricingDefinition().YieldPercent(yield).RoundingParameters(Bond.RoundingDefinition().PriceRounding(Bond.Rounding.Two)))
                .GetData(_session).Data.Table.Rows[0]["CleanPrice"];

            var atCoupon = CleanPrice(2.5);
            var higherYield = CleanPrice(3.5);

            // At a yield of 2.5 the clean price has to lie within half a point of 100.
            Assert.InRange(atCoupon, 99.5, 100.5);
            // A yield one point higher must lower the price by more than 3, because the cash flows
            // are discounted harder.
            Assert.True(higherYield < atCoupon - 3);
            // Rounding Two means the price already equals itself rounded to two decimals.
            Assert.Equal(Math.Round(higherYield, 2), higherYield);
        }

        [Fact]
        public void OptionDefinitions_SerializeSubDefinitionsAndKeepGeneratedKeysOverExtendedParams()
        {
            // Two codes give two universe items that share the same strike and binary definition.
            // ExtendedParams adds its instrumentDefinition keys to those the builder generates.
            var eti = (IFinancialAssetType)OptionEti.Definition("A.U", "B.U")
                .Strike(10)
                .BinaryDefinition(OptionEti.BinaryDefinition(OptionEti.BinaryType.Digital, 12).NotionalAmount(5))
                .ExtendedParams(new JObject { ["instrumentDefinition"] = new JObject { ["strike"] = 99, ["extra"] = 1 } });
            var universe = (JArray)eti.Serialize();

            Assert.Equal(new[] { "A.U", "B.U" }, universe.Select(u => (string)u["instrumentDefinition"]["instrumentCode"]));
            // The generated strike of 10 wins over the 99 in ExtendedParams, while extra, a key
            // only ExtendedParams has, is kept.
            Assert.Equal(10.0, (double)universe[1]["instrumentDefinition"]["strike"]);
            Assert.Equal(1, (int)universe[1]["instrumentDefinition"]["extra"]);
            // Enum values serialize by name.
            Assert.Equal("Digital", (string)universe[0]["instrumentDefinition"]["binaryDefinition"]["binaryType"]);

            var fx = (IFinancialAssetType)OptionFx.Definition()
                .DoubleBinaryDefinition(OptionFx.DoubleBinaryDefinition(OptionFx.DoubleBinaryType.DoubleNoTouch, 1.25, 0.95))
                .DoubleBarriersDefinition(OptionFx.DoubleBarrierDefinition(
                    OptionFx.DoubleBarrierInfoDefinition(1.3).InOrOut(Option.InOrOut.Out),
                    OptionFx.DoubleBarrierInfoDefinition(0.9).RebateAmount(5)));
            var definition = fx.Serialize()[0]["instrumentDefinition"];

            // The trigger level stays a float token in the JSON.
            Assert.Equal(JTokenType.Float, definition["doubleBinaryDefinition"]["triggerUp"].Type);
            // Barrier members that were not set are left out, so each barrier holds only the keys
            // given to it.
            Assert.True(JToken.DeepEquals(new JObject { ["level"] = 1.3, ["inOrOut"] = "Out" }, definition["doubleBarriersDefinition"]["barrierUp"]));
            // The rebate amount of 5 is written as the float 5.0.
            Assert.True(JToken.DeepEquals(new JObject { ["level"] = 0.9, ["rebateAmount"] = 5.0 }, definition["doubleBarriersDefinition"]["barrierDown"]));
        }

        [Fact]
        public void BondDefinition_SerializesAmortizationRoundingAndReportCcyValue()
        {
            var bond = Bond.Definition("ZZ0000000017")
                .AmortizationSchedule(Bond.AmortizationItemDefinition(10).AmortizationType(Bond.AmortizationType.Linear))
                .PricingParams(Bond.PricingDefinition()
                    .MarketValueInReportCcy(5)
                    .RoundingParameters(Bond.RoundingDefinition().YieldRounding(Bond.Rounding.Three)));
            var item = bond.Serialize()[0];

            // The single amortization item becomes a one-element array, with its amount written as
            // a float and its type written by name.
            Assert.True(JToken.DeepEquals(new JArray(new JObject { ["amount"] = 10.0, ["amortizationType"] = "Linear" }), item["instrumentDefinition"]["amortizationSchedule"]));
            Assert.Equal(5.0, (double)item["pricingParameters"]["marketValueInReportCcy"]);
            // Only the report-currency market value was set, so no deal-currency key is written.
            Assert.Null(item["pricingParameters"]["marketValueInDealCcy"]);
            Assert.Equal("Three", (string)item["pricingParameters"]["roundingParameters"]["yieldRounding"]);
        }

        [Fact]
        public void FinancialContracts_GetData_ReportsTheServersErrorReply()
        {
            // An empty universe draws a 400 reply. The response reports failure, keeps the HTTP
            // status and carries empty data rather than null.
            var response = FinancialContracts.Definition(new JObject { ["universe"] = new JArray() }).GetData(_session);

            Assert.False(response.IsSuccess);
            Assert.Equal(400, (int)response.HttpStatus["HTTPStatusCode"]);
            Assert.True(response.Data.IsEmpty);
        }

        [Fact]
        public async Task FinancialContracts_GetStream_ReportsAnAlarmThroughOnState()
        {
            JObject alarm = null;
            var stream = FinancialContracts.Definition(new JObject { ["universe"] = new JArray() }).GetStream(_session)
                .OnState((state, s) => alarm = state);

            await stream.OpenAsync();

            Assert.Equal(400, (int)alarm["state"]["code"]);
            // After the alarm the stream ends up Closed, not Opened.
            Assert.Equal(State.Closed, stream.OpenState);
        }
    }
}
