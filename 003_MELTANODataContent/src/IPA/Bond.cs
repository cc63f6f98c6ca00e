/*
 * Gathers the public types for bond pricing requests: factories that hand out builders for the
 * request, its pricing parameters, its rounding parameters and single amortization items, together
 * with the enums and interfaces those builders use. The pricing and rounding builders each expose
 * a read-only params interface through Properties. A rounding builder reaches a request by being
 * passed to IPricingDefinition.RoundingParameters, and comes back through
 * IPricingRequestParams.RoundingParameters as its params view. Setters return their own builder
 * interface, so settings chain in one expression.
 */
using System;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// Bond pricing through the financial-contracts endpoint: the factories of the bond definitions and
    /// the enums and interfaces they use.
    /// </summary>
    public static class Bond
    {
        /// <summary>
        /// Create the definition of the request, one universe entry per instrument code.
        /// </summary>
        /// <param name="instrumentCodes">Instrument codes (ISIN or RIC)</param>
        /// <returns><see cref="IBondDefinition"/></returns>
        public static IBondDefinition Definition(params string[] instrumentCodes) => new BondDefinition(instrumentCodes);

        /// <summary>
        /// Create a bond pricing parameters definition.
        /// </summary>
        /// <returns><see cref="IPricingDefinition"/></returns>
        public static IPricingDefinition PricingDefinition() => new BondPricingRequest();

        /// <summary>
        /// Create a rounding parameters definition.
        /// </summary>
        /// <returns><see cref="IRoundingParameters"/></returns>
        public static IRoundingParameters RoundingDefinition() => new BondRoundingParameters();

        /// <summary>
        /// Create one item of an amortization schedule.
        /// </summary>
        /// <param name="amount">Amortized amount</param>
        /// <returns><see cref="IAmortizationItemDefinition"/></returns>
        public static IAmortizationItemDefinition AmortizationItemDefinition(double amount) => new BondAmortizationItemDefinition(amount);

        /// <summary>
        /// Whether the holder pays or receives the fixed leg of the cash flows.
        /// </summary>
        public enum Direction
        {
            /// <summary>
            /// Members take underlying values by position, so Paid is 0 and Received is 1.
            /// default(Direction) is therefore Paid, and inserting a member renumbers every member
            /// after it.
            /// </summary>
            Paid,
            Received
        }

        /// <summary>
        /// How index values are compounded over a reset period.
        /// </summary>
        public enum CompoundingMethod
        {
            /// <summary>
            /// Compounded is 0 and so the value an unassigned CompoundingMethod holds.
            /// </summary>
            Compounded,
            Average,
            Constant
        }

        /// <summary>
        /// Frequency of coupon payments or index resets.
        /// </summary>
        public enum IndexFrequency
        {
            /// <summary>
            /// Zero sits first with value 0, so a default IndexFrequency reads as Zero. The numbers
            /// are list positions only, e.g. (int)Quarterly is 3 and (int)Monthly is 5; they carry
            /// no count of any kind.
            /// </summary>
            Zero,
            Annual,
            SemiAnnual,
            Quarterly,
            BiMonthly,
            Monthly,
            Weekly,
            Daily
        }

        /// <summary>
        /// Kind of coupon the bond pays.
        /// </summary>
        public enum InterestType
        {
            /// <summary>
            /// Fixed is 0, the value of an InterestType never assigned.
            /// </summary>
            Fixed,
            Float,
            Stepped
        }

        /// <summary>
        /// How the first coupon period is placed between issue and first accrual dates.
        /// </summary>
        public enum StubRules
        {
            /// <summary>
            /// Six members numbered 0 to 5 in listed order; Issue is the default value.
            /// </summary>
            Issue,
            Maturity,
            ShortFirstProRata,
            ShortFirstFull,
            LongFirstFull,
            ShortLastProRata
        }

        /// <summary>
        /// Day count basis for interest and accrued interest.
        /// </summary>
        public enum DayCountMethods
        {
            /// <summary>
            /// ToString() returns each name exactly as written, prefix and underscores included,
            /// e.g. "Dcb_30E_360".
            /// </summary>
            Dcb_30_360,
            Dcb_30E_360,
            Dcb_Actual_360,
            Dcb_Actual_365,
            Dcb_Actual_Actual,
            Dcb_Actual_Actual_ISDA
        }

        /// <summary>
        /// Whether interest follows the adjusted payment date.
        /// </summary>
        public enum Adjustment
        {
            /// <summary>
            /// Unadjusted is 0 and so the default.
            /// </summary>
            Unadjusted,
            Adjusted
        }

        /// <summary>
        /// How a payment date on a non-business day is moved.
        /// </summary>
        public enum BusinessDayMethods
        {
            /// <summary>
            /// ModifiedFollowing comes first, making it default(BusinessDayMethods); NoMoving is 3.
            /// </summary>
            ModifiedFollowing,
            NextBusinessDay,
            PreviousBusinessDay,
            NoMoving
        }

        /// <summary>
        /// How a payment date is rolled from period to period.
        /// </summary>
        public enum DateRolling
        {
            /// <summary>
            /// EndOfMonth is 0 and the default; Last is 2.
            /// </summary>
            EndOfMonth,
            SameDay,
            Last
        }

        /// <summary>
        /// How often an amortization applies.
        /// </summary>
        public enum AmortizationFreq
        {
            /// <summary>
            /// Once is 0 and the others run 1 to 5 in listed order, so the number is not the coupon
            /// step: (int)EveryOtherCoupon is 2 and (int)Every12thCoupon is 5.
            /// </summary>
            Once,
            EveryCoupon,
            EveryOtherCoupon,
            Every3rdCoupon,
            Every4thCoupon,
            Every12thCoupon
        }

        /// <summary>
        /// How the notional is amortized.
        /// </summary>
        public enum AmortizationType
        {
            /// <summary>
            /// None is 0, so an AmortizationType left at its default already reads as None.
            /// </summary>
            None,
            Linear,
            Annuity,
            Schedule
        }

        /// <summary>
        /// Number of decimals kept.
        /// </summary>
        public enum Rounding
        {
            /// <summary>
            /// Zero to Eight have values 0 to 8, equal to the decimals each names, so
            /// (int)Rounding.Three is 3. Default is 9 and Unrounded is 10, so the cast gives a
            /// decimal count only for values up to 8.
            /// </summary>
            Zero,
            One,
            Two,
            Three,
            Four,
            Five,
            Six,
            Seven,
            Eight,
            /// <summary>
            /// Default is not the first member, so default(Rounding) is Zero, not Default;
            /// IRoundingParametersParams uses Rounding? so an unset value stays null instead.
            /// </summary>
            Default,
            Unrounded
        }

        /// <summary>
        /// Direction of rounding.
        /// </summary>
        public enum RoundingType
        {
            /// <summary>
            /// Here Default is first, so default(RoundingType) is Default, unlike Rounding, whose
            /// zero value is Zero.
            /// </summary>
            Default,
            Near,
            Up,
            Down,
            Floor,
            Ceil
        }

        /// <summary>
        /// Quote side used for pricing.
        /// </summary>
        public enum PriceSide
        {
            /// <summary>
            /// Bid is 0, so a PriceSide never assigned reads as Bid; both price-side values in
            /// IPricingRequestParams are nullable, which keeps an explicit Bid apart from no
            /// choice.
            /// </summary>
            Bid,
            Ask,
            Mid,
            Last
        }

        /// <summary>
        /// What to do when the requested quote is missing.
        /// </summary>
        public enum FallbackLogic
        {
            /// <summary>
            /// None is 0 and the default.
            /// </summary>
            None,
            BestField
        }

        /// <summary>
        /// Which redemption date the yield is computed to.
        /// </summary>
        public enum RedemptionDateType
        {
            /// <summary>
            /// Five members, 0 to 4 in listed order; RedemptionAtMaturityDate is the default.
            /// </summary>
            RedemptionAtMaturityDate,
            RedemptionAtCallDate,
            RedemptionAtPutDate,
            RedemptionAtWorstDate,
            RedemptionAtBestDate
        }

        /// <summary>
        /// Yield convention.
        /// </summary>
        public enum YieldType
        {
            /// <summary>
            /// Native is 0 and the default; names such as MoneyMarket_Actual_360 keep their
            /// underscores in ToString().
            /// </summary>
            Native,
            UsGovt,
            UsTBills,
            Isma,
            Euroland,
            MoneyMarket_Actual_360,
            MoneyMarket_Actual_365,
            Discount_Actual_360,
            Discount_Actual_365
        }

        /// <summary>
        /// How the benchmark yield is taken from the curve.
        /// </summary>
        public enum BenchmarkYieldSelectionMode
        {
            /// <summary>
            /// Interpolate is 0 and the default.
            /// </summary>
            Interpolate,
            Nearest
        }

        /// <summary>
        /// How future index values are projected.
        /// </summary>
        public enum ProjectedIndexCalculationMethod
        {
            /// <summary>
            /// ConstantIndex is 0 and the default.
            /// </summary>
            ConstantIndex,
            ForwardIndex
        }

        /// <summary>
        /// Pricing parameters of a bond request. Each setter returns the definition so calls can be chained.
        /// </summary>
        public interface IPricingDefinition : IPricingParameters
        {
            /// <summary>
            /// Every setter takes a non-nullable value and returns this same interface, so a
            /// definition is built as one chain; reading values back goes through Properties, where
            /// each one is nullable.
            /// </summary>
            IPricingDefinition AdjustedCleanPrice(double price);

            IPricingDefinition AdjustedDirtyPrice(double price);

            IPricingDefinition AdjustedYieldPercent(double percent);

            IPricingDefinition ApplyTaxToFullPricing(bool value);

            IPricingDefinition AssetSwapSpreadBp(double value);

            IPricingDefinition BenchmarkAtIssuePrice(double price);

            IPricingDefinition BenchmarkAtIssueRic(string ric);

            IPricingDefinition BenchmarkAtIssueSpreadBp(double spread);

            IPricingDefinition BenchmarkAtIssueYieldPercent(double yield);

            IPricingDefinition BenchmarkAtRedemptionPrice(double price);

            IPricingDefinition BenchmarkAtRedemptionSpreadBp(double spread);

            IPricingDefinition BenchmarkAtRedemptionYieldPercent(double yield);

            IPricingDefinition BenchmarkYieldSelectionMode(BenchmarkYieldSelectionMode mode);

            IPricingDefinition CashAmount(double value);

            IPricingDefinition CleanPrice(double value);

            IPricingDefinition ComputeCashFlowFromIssueDate(bool value);

            IPricingDefinition ComputeCashFlowWithReportCcy(bool value);

            IPricingDefinition ConcessionFee(double value);

            IPricingDefinition CurrentYieldPercent(double value);

            IPricingDefinition DirtyPrice(double value);

            IPricingDefinition DiscountMarginBp(double value);

            IPricingDefinition DiscountPercent(double value);

            IPricingDefinition EdsfBenchmarkCurveYieldPercent(double value);

            IPricingDefinition EdsfSpreadBp(double value);

            IPricingDefinition EfpBenchmarkPrice(double price);

            IPricingDefinition EfpBenchmarkRic(string ric);

            IPricingDefinition EfpBenchmarkYieldPercent(double yield);

            IPricingDefinition EfpSpreadBp(double spread);

            IPricingDefinition FxPriceSide(PriceSide side);

            IPricingDefinition GovCountryBenchmarkCurvePrice(double price);

            IPricingDefinition GovCountryBenchmarkCurveYieldPercent(double yield);

            IPricingDefinition GovCountrySpreadBp(double spread);

            IPricingDefinition GovernmentBenchmarkCurvePrice(double price);

            IPricingDefinition GovernmentBenchmarkCurveYieldPercent(double yield);

            IPricingDefinition GovernmentSpreadBp(double spread);

            IPricingDefinition IborRatePercent(double value);

            /// <summary>
            /// Takes a string rather than a number, and IPricingRequestParams exposes it as a
            /// string too.
            /// </summary>
            IPricingDefinition IborSpotLag(string value);

            IPricingDefinition IssuerBenchmarkCurveYieldPercent(double value);

            IPricingDefinition IssuerSpreadBp(double value);

            /// <summary>
            /// Dates have DateTime and string overloads, but IPricingRequestParams exposes
            /// MarketDataDate, RedemptionDate, TradeDate and ValuationDate only as strings.
            /// </summary>
            IPricingDefinition MarketDataDate(DateTime date);

            IPricingDefinition MarketDataDate(string date);

            IPricingDefinition MarketValueFeesInDealCcy(double value);

            IPricingDefinition MarketValueInDealCcy(double value);

            IPricingDefinition MarketValueInReportCcy(double value);

            IPricingDefinition NetPrice(double value);

            IPricingDefinition NeutralYieldPercent(double value);

            IPricingDefinition OisZcBenchmarkCurveYieldPercent(double yield);

            IPricingDefinition OisZcSpreadBp(double yield);

            IPricingDefinition OptionAdjustedSpreadBp(double value);

            IPricingDefinition Price(double value);

            /// <summary>
            /// PriceSide and FxPriceSide take the same enum but read back as two separate
            /// properties.
            /// </summary>
            IPricingDefinition PriceSide(PriceSide side);

            IPricingDefinition ProjectedIndexCalculationMethod(ProjectedIndexCalculationMethod method);

            IPricingDefinition ProjectedIndexPercent(double value);

            IPricingDefinition QuotedPrice(double price);

            /// <summary>
            /// Takes the FallbackLogic enum, whose None is also its default value.
            /// </summary>
            IPricingDefinition QuoteFallbackLogic(FallbackLogic logic);

            IPricingDefinition RatingBenchmarkCurveYieldPercent(double value);

            IPricingDefinition RatingSpreadBp(double value);

            IPricingDefinition RedemptionDate(DateTime date);

            IPricingDefinition RedemptionDate(string date);

            IPricingDefinition RedemptionDateType(RedemptionDateType type);

            IPricingDefinition ReportCcy(string value);

            /// <summary>
            /// Takes the rounding builder itself; the params read it back as
            /// IRoundingParametersParams, the same type IRoundingParameters.Properties returns.
            /// </summary>
            IPricingDefinition RoundingParameters(IRoundingParameters value);

            IPricingDefinition SectorRatingBenchmarkCurveYieldPercent(double value);

            IPricingDefinition SectorRatingSpreadBp(double value);

            IPricingDefinition SettlementConvention(string value);

            IPricingDefinition SimpleMarginBp(double value);

            IPricingDefinition StripYieldPercent(double value);

            IPricingDefinition SwapBenchmarkCurveYieldPercent(double yield);

            IPricingDefinition SwapSpreadBp(double value);

            IPricingDefinition SwapYieldPercent(double value);

            IPricingDefinition TaxOnCapitalGainPercent(double value);

            IPricingDefinition TaxOnCouponPercent(double rate);

            IPricingDefinition TaxOnIncomeGainPercent(double value);

            IPricingDefinition TaxOnPricePercent(double value);

            IPricingDefinition TaxOnYieldPercent(double value);

            IPricingDefinition TradeDate(DateTime datetime);

            IPricingDefinition TradeDate(string datetime);

            IPricingDefinition UserDefinedBenchmarkPrice(double price);

            IPricingDefinition UserDefinedBenchmarkYieldPercent(double yield);

            IPricingDefinition UserDefinedSpreadBp(double spread);

            IPricingDefinition UseSettlementDateFromQuote(bool value);

            IPricingDefinition ValuationDate(DateTime date);

            IPricingDefinition ValuationDate(string date);

            IPricingDefinition YieldPercent(double value);

            /// <summary>
            /// The parameter type is written as Bond.YieldType, though it is the same nested enum
            /// the method name also spells.
            /// </summary>
            IPricingDefinition YieldType(Bond.YieldType type);

            IPricingDefinition ZSpreadBp(double value);

            /// <summary>
            /// Parameters set so far.
            /// </summary>
            IPricingRequestParams Properties { get; }
        }

        /// <summary>
        /// Pricing parameters set on a <see cref="IPricingDefinition"/>; null means not set.
        /// </summary>
        public interface IPricingRequestParams
        {
            /// <summary>
            /// double, bool and enum settings are wrapped as Nullable&lt;T&gt;, while strings are
            /// plain references, so HasValue checks apply only to the first kind.
            /// </summary>
            double? AdjustedCleanPrice { get; }

            double? AdjustedDirtyPrice { get; }

            double? AdjustedYieldPercent { get; }

            bool? ApplyTaxToFullPricing { get; }

            /// <summary>
            /// Dates are held as strings here even where the definition also offers a DateTime
            /// setter.
            /// </summary>
            string ValuationDate { get; }

            string MarketDataDate { get; }

            double? BenchmarkAtIssuePrice { get; }

            string BenchmarkAtIssueRic { get; }

            double? BenchmarkAtIssueSpreadBp { get; }

            double? BenchmarkAtIssueYieldPercent { get; }

            double? BenchmarkAtRedemptionPrice { get; }

            double? BenchmarkAtRedemptionSpreadBp { get; }

            double? BenchmarkAtRedemptionYieldPercent { get; }

            double? EfpBenchmarkPrice { get; }

            string EfpBenchmarkRic { get; }

            double? EfpBenchmarkYieldPercent { get; }

            double? EfpSpreadBp { get; }

            /// <summary>
            /// Uses the same PriceSide enum as the PriceSide property further down; the two are
            /// read independently.
            /// </summary>
            PriceSide? FxPriceSide { get; }

            double? GovCountryBenchmarkCurvePrice { get; }

            double? GovCountryBenchmarkCurveYieldPercent { get; }

            double? GovCountrySpreadBp { get; }

            double? GovernmentBenchmarkCurvePrice { get; }

            double? GovernmentBenchmarkCurveYieldPercent { get; }

            double? GovernmentSpreadBp { get; }

            double? OisZcBenchmarkCurveYieldPercent { get; }

            double? OisZcSpreadBp { get; }

            /// <summary>
            /// Nullable so that None, the enum's zero value, stays distinct from no choice.
            /// </summary>
            FallbackLogic? QuoteFallbackLogic { get; }

            double? QuotedPrice { get; }

            double? SwapBenchmarkCurveYieldPercent { get; }

            double? TaxOnCouponPercent { get; }

            string TradeDate { get; }

            bool? UseSettlementDateFromQuote { get; }

            double? UserDefinedBenchmarkPrice { get; }

            double? UserDefinedBenchmarkYieldPercent { get; }

            double? UserDefinedSpreadBp { get; }

            string SettlementConvention { get; }

            string ReportCcy { get; }

            PriceSide? PriceSide { get; }

            RedemptionDateType? RedemptionDateType { get; }

            string RedemptionDate { get; }

            YieldType? YieldType { get; }

            double? TaxOnIncomeGainPercent { get; }

            double? TaxOnCapitalGainPercent { get; }

            double? TaxOnYieldPercent { get; }

            double? TaxOnPricePercent { get; }

            double? ConcessionFee { get; }

            BenchmarkYieldSelectionMode? BenchmarkYieldSelectionMode { get; }

            double? Price { get; }

            double? YieldPercent { get; }

            double? CleanPrice { get; }

            double? DirtyPrice { get; }

            double? NetPrice { get; }

            double? CashAmount { get; }

            double? DiscountMarginBp { get; }

            double? SimpleMarginBp { get; }

            double? NeutralYieldPercent { get; }

            double? CurrentYieldPercent { get; }

            double? StripYieldPercent { get; }

            double? DiscountPercent { get; }

            double? ZSpreadBp { get; }

            double? AssetSwapSpreadBp { get; }

            double? OptionAdjustedSpreadBp { get; }

            double? SwapSpreadBp { get; }

            double? SwapYieldPercent { get; }

            double? RatingSpreadBp { get; }

            double? RatingBenchmarkCurveYieldPercent { get; }

            double? SectorRatingSpreadBp { get; }

            double? SectorRatingBenchmarkCurveYieldPercent { get; }

            double? EdsfSpreadBp { get; }

            double? EdsfBenchmarkCurveYieldPercent { get; }

            double? IssuerSpreadBp { get; }

            double? IssuerBenchmarkCurveYieldPercent { get; }

            double? ProjectedIndexPercent { get; }

            double? IborRatePercent { get; }

            string IborSpotLag { get; }

            double? MarketValueFeesInDealCcy { get; }

            double? MarketValueInDealCcy { get; }

            double? MarketValueInReportCcy { get; }

            ProjectedIndexCalculationMethod? ProjectedIndexCalculationMethod { get; }

            bool? ComputeCashFlowFromIssueDate { get; }

            /// <summary>
            /// Nested params view: the rounding values set on the builder passed to
            /// IPricingDefinition.RoundingParameters.
            /// </summary>
            IRoundingParametersParams RoundingParameters { get; }

            bool? ComputeCashFlowWithReportCcy { get; }
        }

        /// <summary>
        /// Rounding applied to the computed analytics.
        /// </summary>
        public interface IRoundingParameters
        {
            /// <summary>
            /// Each rounding aspect (accrued, price, spread, yield) has two setters, a Rounding for
            /// the decimals and a RoundingType for the direction, and they are set independently.
            /// </summary>
            IRoundingParameters AccruedRounding(Rounding accrued);

            IRoundingParameters AccruedRoundingType(RoundingType type);

            IRoundingParameters PriceRounding(Rounding price);

            IRoundingParameters PriceRoundingType(RoundingType type);

            IRoundingParameters SpreadRounding(Rounding price);

            IRoundingParameters SpreadRoundingType(RoundingType type);

            IRoundingParameters YieldRounding(Rounding yield);

            IRoundingParameters YieldRoundingType(RoundingType type);

            /// <summary>
            /// Properties reads the values back; Serialize gives a Newtonsoft JToken rather than a
            /// string, so the result can be placed into a larger JSON tree.
            /// </summary>
            IRoundingParametersParams Properties { get; }

            JToken Serialize();
        }

        /// <summary>
        /// Rounding set on a <see cref="IRoundingParameters"/>; null means not set.
        /// </summary>
        public interface IRoundingParametersParams
        {
            /// <summary>
            /// Nullable because default(Rounding) is Zero, a real setting, so null is what tells an
            /// unset value apart.
            /// </summary>
            Rounding? AccruedRounding { get; }

            RoundingType? AccruedRoundingType { get; }

            Rounding? PriceRounding { get; }

            RoundingType? PriceRoundingType { get; }

            Rounding? SpreadRounding { get; }

            RoundingType? SpreadRoundingType { get; }

            Rounding? YieldRounding { get; }

            RoundingType? YieldRoundingType { get; }
        }

        /// <summary>
        /// One item of an amortization schedule.
        /// </summary>
        public interface IAmortizationItemDefinition : IFinancialAssetType
        {
            /// <summary>
            /// Setters chain on the item, while the amount comes from the
            /// Bond.AmortizationItemDefinition factory argument. This interface has no Properties
            /// member for reading values back.
            /// </summary>
            IAmortizationItemDefinition AmortizationFrequency(AmortizationFreq frequency);

            IAmortizationItemDefinition AmortizationType(AmortizationType type);

            /// <summary>
            /// StartDate and EndDate accept DateTime or string; IAmortizationItemRequestParams
            /// exposes both as strings.
            /// </summary>
            IAmortizationItemDefinition StartDate(DateTime date);

            IAmortizationItemDefinition StartDate(string date);

            IAmortizationItemDefinition EndDate(DateTime date);

            IAmortizationItemDefinition EndDate(string date);

            IAmortizationItemDefinition RemainingNotional(double amount);
        }

        /// <summary>
        /// Values of one amortization item.
        /// </summary>
        public interface IAmortizationItemRequestParams
        {
            /// <summary>
            /// Amount is the only non-nullable value here, so it has no unset state, while the
            /// others can read null.
            /// </summary>
            AmortizationFreq? AmortizationFrequency { get; }

            AmortizationType? AmortizationType { get; }

            double Amount { get; }

            string StartDate { get; }

            string EndDate { get; }

            /// <summary>
            /// Nullable, like the frequency and type, so an item can leave the remaining notional
            /// out.
            /// </summary>
            double? RemainingNotional { get; }
        }
    }
}
