/*
 * Collects optional bond pricing settings through chained setter calls and turns them into a JSON
 * object for a pricing request. Every setter writes one field of a single Params instance and
 * returns the same request object, so calls can be chained in any order. Calling a setter again
 * replaces the earlier value. The DateTime overloads turn their argument into round-trip "O" text,
 * so both overloads of a date setter fill the same string field. Serialize builds a JObject that
 * holds only the fields that are non-null. Enum fields are written as their names, and rounding
 * parameters are nested through their own Serialize.
 */
using System;
using static MELTANO.Data.Content.IPA.Bond;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// Pricing request of bond instruments.
    /// </summary>
    internal class BondPricingRequest : IPricingDefinition, IPricingParameters
    {
        /// <summary>
        /// Backing store for every setter below. It is created once per request, and every nullable
        /// field in it starts as null, so a fresh request serializes to an empty JSON object until
        /// something is set.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();
        /// <summary>
        /// Hands out the same Params instance the setters write to, not a snapshot. A caller
        /// holding this reference sees values set by later chained calls.
        /// </summary>
        public IPricingRequestParams Properties { get => RequestParams; }

        #region IPricingDefinition Members

        /// <inheritdoc />
        public IPricingDefinition AdjustedCleanPrice(double price)
        {
            // Like every setter here, this stores the argument unchanged and returns this for
            // chaining. No range check is made, so a negative or zero price is kept and sent as
            // given. Calling it twice keeps only the second value.
            RequestParams.AdjustedCleanPrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition AdjustedDirtyPrice(double price)
        {
            // Stored as a nullable double. Once set, even to 0, the value appears as
            // "adjustedDirtyPrice" in the serialized object, because only null is skipped.
            RequestParams.AdjustedDirtyPrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition AdjustedYieldPercent(double percent)
        {
            // The percent value is sent with no scaling: passing 4.25 yields
            // "adjustedYieldPercent": 4.25 in the output.
            RequestParams.AdjustedYieldPercent = percent;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ApplyTaxToFullPricing(bool value)
        {
            // Because the field is a nullable bool, calling this with false still emits
            // "applyTaxToFullPricing": false. Only a request that never calls this method omits
            // the key.
            RequestParams.ApplyTaxToFullPricing = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition AssetSwapSpreadBp(double value)
        {
            // Sent as "assetSwapSpreadBp" with the number unchanged; passing 25 yields 25, not
            // 0.25.
            RequestParams.AssetSwapSpreadBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkAtIssuePrice(double price)
        {
            // Feeds the "benchmarkAtIssuePrice" key. It is independent of the ric, spread and
            // yield setters for the same benchmark, and nothing here checks their combination.
            RequestParams.BenchmarkAtIssuePrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkAtIssueRic(string ric)
        {
            // The string is stored as given. Passing null clears any earlier value, so the key is
            // dropped from the output. An empty string is not null, so it is still sent as "".
            RequestParams.BenchmarkAtIssueRic = ric;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkAtIssueSpreadBp(double spread)
        {
            // Stored unchanged under "benchmarkAtIssueSpreadBp"; 0 is a real value and is
            // serialized, unlike an unset field.
            RequestParams.BenchmarkAtIssueSpreadBp = spread;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkAtIssueYieldPercent(double yield)
        {
            // Stored unchanged under "benchmarkAtIssueYieldPercent".
            RequestParams.BenchmarkAtIssueYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkAtRedemptionPrice(double price)
        {
            // Stored unchanged under "benchmarkAtRedemptionPrice".
            RequestParams.BenchmarkAtRedemptionPrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkAtRedemptionSpreadBp(double spread)
        {
            // Stored unchanged under "benchmarkAtRedemptionSpreadBp".
            RequestParams.BenchmarkAtRedemptionSpreadBp = spread;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkAtRedemptionYieldPercent(double yield)
        {
            // Stored unchanged under "benchmarkAtRedemptionYieldPercent".
            RequestParams.BenchmarkAtRedemptionYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition BenchmarkYieldSelectionMode(BenchmarkYieldSelectionMode mode)
        {
            // The enum is held in a nullable field. On serialization it is written as its member
            // name via ToString, not as its numeric value.
            RequestParams.BenchmarkYieldSelectionMode = mode;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition CashAmount(double value)
        {
            // Stored unchanged under "cashAmount"; no currency or rounding is applied here.
            RequestParams.CashAmount = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition CleanPrice(double value)
        {
            // Stored unchanged under "cleanPrice". It is kept separately from Price, DirtyPrice
            // and the adjusted prices, so several of them can be sent in one request.
            RequestParams.CleanPrice = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ComputeCashFlowFromIssueDate(bool value)
        {
            // Like the other bool setters, false is still emitted because only an unset (null)
            // field is skipped.
            RequestParams.ComputeCashFlowFromIssueDate = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ComputeCashFlowWithReportCcy(bool value)
        {
            // Stored as a nullable bool. In the serialized object its key is added after the
            // rounding parameters, the last key written.
            RequestParams.ComputeCashFlowWithReportCcy = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ConcessionFee(double value)
        {
            // Stored unchanged under "concessionFee".
            RequestParams.ConcessionFee = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition CurrentYieldPercent(double value)
        {
            // Stored unchanged under "currentYieldPercent".
            RequestParams.CurrentYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition DirtyPrice(double value)
        {
            // Stored unchanged under "dirtyPrice".
            RequestParams.DirtyPrice = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition DiscountMarginBp(double value)
        {
            // Stored unchanged under "discountMarginBp".
            RequestParams.DiscountMarginBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition DiscountPercent(double value)
        {
            // Stored unchanged under "discountPercent".
            RequestParams.DiscountPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition EdsfBenchmarkCurveYieldPercent(double value)
        {
            // Stored unchanged under "edsfBenchmarkCurveYieldPercent".
            RequestParams.EdsfBenchmarkCurveYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition EdsfSpreadBp(double value)
        {
            // Stored unchanged under "edsfSpreadBp".
            RequestParams.EdsfSpreadBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition EfpBenchmarkPrice(double price)
        {
            // Stored unchanged under "efpBenchmarkPrice".
            RequestParams.EfpBenchmarkPrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition EfpBenchmarkRic(string ric)
        {
            // Same string rules as the other ric setter: null removes the key from the output, and
            // an empty string is sent as "".
            RequestParams.EfpBenchmarkRic = ric;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition EfpBenchmarkYieldPercent(double yield)
        {
            // Stored unchanged under "efpBenchmarkYieldPercent".
            RequestParams.EfpBenchmarkYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition EfpSpreadBp(double spread)
        {
            // Stored unchanged under "efpSpreadBp".
            RequestParams.EfpSpreadBp = spread;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition FxPriceSide(PriceSide side)
        {
            // Uses the same PriceSide enum as the PriceSide setter but fills a separate field,
            // "fxPriceSide", written as the member name.
            RequestParams.FxPriceSide = side;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition GovCountryBenchmarkCurvePrice(double price)
        {
            // Stored unchanged under "govCountryBenchmarkCurvePrice".
            RequestParams.GovCountryBenchmarkCurvePrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition GovCountryBenchmarkCurveYieldPercent(double yield)
        {
            // Stored unchanged under "govCountryBenchmarkCurveYieldPercent".
            RequestParams.GovCountryBenchmarkCurveYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition GovCountrySpreadBp(double spread)
        {
            // Stored unchanged under "govCountrySpreadBp".
            RequestParams.GovCountrySpreadBp = spread;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition GovernmentBenchmarkCurvePrice(double price)
        {
            // Stored unchanged under "governmentBenchmarkCurvePrice"; this is a different key from
            // the govCountry ones above.
            RequestParams.GovernmentBenchmarkCurvePrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition GovernmentBenchmarkCurveYieldPercent(double yield)
        {
            // Stored unchanged under "governmentBenchmarkCurveYieldPercent".
            RequestParams.GovernmentBenchmarkCurveYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition GovernmentSpreadBp(double spread)
        {
            // Stored unchanged under "governmentSpreadBp".
            RequestParams.GovernmentSpreadBp = spread;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition IborRatePercent(double value)
        {
            // Stored unchanged under "iborRatePercent".
            RequestParams.IborRatePercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition IborSpotLag(string value)
        {
            // This setting is a string, not a number, and is passed through without parsing. Null
            // leaves the key out, while any other text, including "", is sent.
            RequestParams.IborSpotLag = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition IssuerBenchmarkCurveYieldPercent(double value)
        {
            // Stored unchanged under "issuerBenchmarkCurveYieldPercent".
            RequestParams.IssuerBenchmarkCurveYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition IssuerSpreadBp(double value)
        {
            // Stored unchanged under "issuerSpreadBp".
            RequestParams.IssuerSpreadBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition MarketDataDate(DateTime date)
        {
            // The "O" round-trip format is culture-invariant and gives yyyy-MM-ddTHH:mm:ss.fffffff
            // plus a kind marker. A Utc value ends in "Z", a Local value ends in its offset such
            // as "+02:00", and an Unspecified value has no suffix.
            RequestParams.MarketDataDate = string.Format("{0:O}", date);
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition MarketDataDate(string date)
        {
            // The text is stored without parsing or validation, so it reaches the JSON exactly as
            // passed. Both overloads write the same field, and whichever ran last wins.
            RequestParams.MarketDataDate = date;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition MarketValueFeesInDealCcy(double value)
        {
            // Stored unchanged under "marketValueFeesInDealCcy".
            RequestParams.MarketValueFeesInDealCcy = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition MarketValueInDealCcy(double value)
        {
            // Stored unchanged under "marketValueInDealCcy".
            RequestParams.MarketValueInDealCcy = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition MarketValueInReportCcy(double value)
        {
            // Stored unchanged under "marketValueInReportCcy"; it is independent of the ReportCcy
            // string setting.
            RequestParams.MarketValueInReportCcy = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition NetPrice(double value)
        {
            // Stored unchanged under "netPrice".
            RequestParams.NetPrice = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition NeutralYieldPercent(double value)
        {
            // Stored unchanged under "neutralYieldPercent".
            RequestParams.NeutralYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition OisZcBenchmarkCurveYieldPercent(double yield)
        {
            // Stored unchanged under "oisZcBenchmarkCurveYieldPercent".
            RequestParams.OisZcBenchmarkCurveYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition OisZcSpreadBp(double yield)
        {
            // The argument is stored in the spread field and emitted as "oisZcSpreadBp".
            RequestParams.OisZcSpreadBp = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition OptionAdjustedSpreadBp(double value)
        {
            // Stored unchanged under "optionAdjustedSpreadBp".
            RequestParams.OptionAdjustedSpreadBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition Price(double value)
        {
            // Fills the generic "price" key, which is separate from the clean, dirty, net and
            // quoted price fields.
            RequestParams.Price = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition PriceSide(PriceSide side)
        {
            // Serialized as the enum member name under "priceSide", separate from "fxPriceSide".
            RequestParams.PriceSide = side;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ProjectedIndexCalculationMethod(ProjectedIndexCalculationMethod method)
        {
            // Stored as a nullable enum and written as its member name under
            // "projectedIndexCalculationMethod".
            RequestParams.ProjectedIndexCalculationMethod = method;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ProjectedIndexPercent(double value)
        {
            // Stored unchanged under "projectedIndexPercent".
            RequestParams.ProjectedIndexPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition QuotedPrice(double price)
        {
            // Stored unchanged under "quotedPrice".
            RequestParams.QuotedPrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition QuoteFallbackLogic(FallbackLogic logic)
        {
            // Stored as a nullable enum and written as its member name under "quoteFallbackLogic".
            RequestParams.QuoteFallbackLogic = logic;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition RatingBenchmarkCurveYieldPercent(double value)
        {
            // Stored unchanged under "ratingBenchmarkCurveYieldPercent".
            RequestParams.RatingBenchmarkCurveYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition RatingSpreadBp(double value)
        {
            // Stored unchanged under "ratingSpreadBp".
            RequestParams.RatingSpreadBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition RedemptionDate(DateTime date)
        {
            // Converted with the same "O" round-trip format as the other DateTime overloads, so
            // the DateTime's Kind decides whether "Z", an offset or nothing ends the text.
            RequestParams.RedemptionDate = string.Format("{0:O}", date);
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition RedemptionDate(string date)
        {
            // The raw text is stored unchecked. The RedemptionDateType setting is kept in a
            // separate field, and nothing here ties the two together.
            RequestParams.RedemptionDate = date;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition RedemptionDateType(RedemptionDateType type)
        {
            // Written as its member name under "redemptionDateType".
            RequestParams.RedemptionDateType = type;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ReportCcy(string value)
        {
            // The currency text is passed through as given, with no case change or length check.
            // Null drops the key from the output.
            RequestParams.ReportCcy = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition RoundingParameters(IRoundingParameters value)
        {
            // Only the Properties of the argument are kept, so the argument must not be null or
            // this line throws. The stored value is later serialized only if it also implements
            // IFinancialAssetType.
            RequestParams.RoundingParameters = value.Properties;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition SectorRatingBenchmarkCurveYieldPercent(double value)
        {
            // Stored unchanged under "sectorRatingBenchmarkCurveYieldPercent".
            RequestParams.SectorRatingBenchmarkCurveYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition SectorRatingSpreadBp(double value)
        {
            // Stored unchanged under "sectorRatingSpreadBp".
            RequestParams.SectorRatingSpreadBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition SettlementConvention(string value)
        {
            // The string is passed through as given. Null removes it from the output, while an
            // empty string is still sent.
            RequestParams.SettlementConvention = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition SimpleMarginBp(double value)
        {
            // Stored unchanged under "simpleMarginBp".
            RequestParams.SimpleMarginBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition StripYieldPercent(double value)
        {
            // Stored unchanged under "stripYieldPercent".
            RequestParams.StripYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition SwapBenchmarkCurveYieldPercent(double yield)
        {
            // Stored unchanged under "swapBenchmarkCurveYieldPercent".
            RequestParams.SwapBenchmarkCurveYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition SwapSpreadBp(double value)
        {
            // Stored unchanged under "swapSpreadBp"; it is a separate key from "swapYieldPercent".
            RequestParams.SwapSpreadBp = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition SwapYieldPercent(double value)
        {
            // Stored unchanged under "swapYieldPercent".
            RequestParams.SwapYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition TaxOnCapitalGainPercent(double value)
        {
            // Stored unchanged under "taxOnCapitalGainPercent". The tax setters are independent,
            // and none of them checks that a percent lies between 0 and 100.
            RequestParams.TaxOnCapitalGainPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition TaxOnCouponPercent(double rate)
        {
            // Stored unchanged under "taxOnCouponPercent".
            RequestParams.TaxOnCouponPercent = rate;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition TaxOnIncomeGainPercent(double value)
        {
            // Stored unchanged under "taxOnIncomeGainPercent".
            RequestParams.TaxOnIncomeGainPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition TaxOnPricePercent(double value)
        {
            // Stored unchanged under "taxOnPricePercent".
            RequestParams.TaxOnPricePercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition TaxOnYieldPercent(double value)
        {
            // Stored unchanged under "taxOnYieldPercent".
            RequestParams.TaxOnYieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition TradeDate(DateTime datetime)
        {
            // Uses the round-trip "O" format, so fractional seconds are kept to seven digits and
            // the Kind suffix is included.
            RequestParams.TradeDate = string.Format("{0:O}", datetime);
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition TradeDate(string datetime)
        {
            // The string form skips formatting entirely. Whichever TradeDate overload ran last
            // decides the value.
            RequestParams.TradeDate = datetime;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition UserDefinedBenchmarkPrice(double price)
        {
            // Stored unchanged under "userDefinedBenchmarkPrice".
            RequestParams.UserDefinedBenchmarkPrice = price;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition UserDefinedBenchmarkYieldPercent(double yield)
        {
            // Stored unchanged under "userDefinedBenchmarkYieldPercent".
            RequestParams.UserDefinedBenchmarkYieldPercent = yield;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition UserDefinedSpreadBp(double spread)
        {
            // Stored unchanged under "userDefinedSpreadBp".
            RequestParams.UserDefinedSpreadBp = spread;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition UseSettlementDateFromQuote(bool value)
        {
            // As with the other nullable bools, false is sent explicitly, and only an uncalled
            // setter leaves the key out.
            RequestParams.UseSettlementDateFromQuote = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ValuationDate(DateTime date)
        {
            // Same "O" conversion as the other DateTime overloads. The text is stored in the field
            // shared with the string overload below.
            RequestParams.ValuationDate = string.Format("{0:O}", date);
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ValuationDate(string date)
        {
            // Stored as given, without parsing. An empty string is not null, so it is sent as
            // "valuationDate": "".
            RequestParams.ValuationDate = date;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition YieldPercent(double value)
        {
            // Fills the generic "yieldPercent" key, separate from the other yield fields.
            RequestParams.YieldPercent = value;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition YieldType(Bond.YieldType type)
        {
            // The enum type is written with the Bond qualifier. The value is serialized under
            // "yieldType" as its member name.
            RequestParams.YieldType = type;
            return this;
        }

        /// <inheritdoc />
        public IPricingDefinition ZSpreadBp(double value)
        {
            // Stored unchanged under "zSpreadBp".
            RequestParams.ZSpreadBp = value;
            return this;
        }
        #endregion

        /// <summary>
        /// Builds a new JObject from the current field values on every call, so the request can be
        /// changed and serialized again. An earlier result does not track later changes.
        /// </summary>
        public JToken Serialize() => RequestParams.Serialize();

        /// <summary>
        /// Holds every pricing setting as a nullable value or a reference, so that null means "not
        /// set" and zero or false mean real values. The JsonProperty names match the keys written
        /// by the hand-built Serialize below.
        /// </summary>
        internal class Params : IPricingRequestParams, IFinancialAssetType
        {
            /// <summary>
            /// NullValueHandling.Ignore tells Newtonsoft.Json to drop this property when it is
            /// null, which is the same null rule Serialize applies.
            /// </summary>
            [JsonProperty(PropertyName = "adjustedCleanPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? AdjustedCleanPrice { get; set; }

            [JsonProperty(PropertyName = "adjustedDirtyPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? AdjustedDirtyPrice { get; set; }

            [JsonProperty(PropertyName = "adjustedYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? AdjustedYieldPercent { get; set; }

            /// <summary>
            /// Being bool? rather than bool lets false be sent on purpose while an untouched field
            /// stays absent.
            /// </summary>
            [JsonProperty(PropertyName = "applyTaxToFullPricing", NullValueHandling = NullValueHandling.Ignore)]
            public bool? ApplyTaxToFullPricing { get; set; }

            /// <summary>
            /// Dates are kept as strings so that the DateTime and string setter overloads share one
            /// field.
            /// </summary>
            [JsonProperty(PropertyName = "valuationDate", NullValueHandling = NullValueHandling.Ignore)]
            public string ValuationDate { get; set; }

            [JsonProperty(PropertyName = "marketDataDate", NullValueHandling = NullValueHandling.Ignore)]
            public string MarketDataDate { get; set; }

            [JsonProperty(PropertyName = "benchmarkAtIssuePrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? BenchmarkAtIssuePrice { get; set; }

            [JsonProperty(PropertyName = "benchmarkAtIssueRic", NullValueHandling = NullValueHandling.Ignore)]
            public string BenchmarkAtIssueRic { get; set; }

            [JsonProperty(PropertyName = "benchmarkAtIssueSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? BenchmarkAtIssueSpreadBp { get; set; }

            [JsonProperty(PropertyName = "benchmarkAtIssueYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? BenchmarkAtIssueYieldPercent { get; set; }

            [JsonProperty(PropertyName = "benchmarkAtRedemptionPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? BenchmarkAtRedemptionPrice { get; set; }

            [JsonProperty(PropertyName = "benchmarkAtRedemptionSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? BenchmarkAtRedemptionSpreadBp { get; set; }

            [JsonProperty(PropertyName = "benchmarkAtRedemptionYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? BenchmarkAtRedemptionYieldPercent { get; set; }

            [JsonProperty(PropertyName = "efpBenchmarkPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? EfpBenchmarkPrice { get; set; }

            [JsonProperty(PropertyName = "efpBenchmarkRic", NullValueHandling = NullValueHandling.Ignore)]
            public string EfpBenchmarkRic { get; set; }

            [JsonProperty(PropertyName = "efpBenchmarkYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? EfpBenchmarkYieldPercent { get; set; }

            [JsonProperty(PropertyName = "efpSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? EfpSpreadBp { get; set; }

            /// <summary>
            /// Nullable enum: null means "not set", and any value, including the enum's default
            /// member, is serialized.
            /// </summary>
            [JsonProperty(PropertyName = "fxPriceSide", NullValueHandling = NullValueHandling.Ignore)]
            public PriceSide? FxPriceSide { get; set; }

            [JsonProperty(PropertyName = "govCountryBenchmarkCurvePrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? GovCountryBenchmarkCurvePrice { get; set; }

            [JsonProperty(PropertyName = "govCountryBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? GovCountryBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "govCountrySpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? GovCountrySpreadBp { get; set; }

            [JsonProperty(PropertyName = "governmentBenchmarkCurvePrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? GovernmentBenchmarkCurvePrice { get; set; }

            [JsonProperty(PropertyName = "governmentBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? GovernmentBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "governmentSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? GovernmentSpreadBp { get; set; }

            [JsonProperty(PropertyName = "oisZcBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? OisZcBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "oisZcSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? OisZcSpreadBp { get; set; }

            [JsonProperty(PropertyName = "quoteFallbackLogic", NullValueHandling = NullValueHandling.Ignore)]
            public FallbackLogic? QuoteFallbackLogic { get; set; }

            [JsonProperty(PropertyName = "quotedPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? QuotedPrice { get; set; }

            [JsonProperty(PropertyName = "swapBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? SwapBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "taxOnCouponPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? TaxOnCouponPercent { get; set; }

            [JsonProperty(PropertyName = "tradeDate", NullValueHandling = NullValueHandling.Ignore)]
            public string TradeDate { get; set; }

            [JsonProperty(PropertyName = "useSettlementDateFromQuote", NullValueHandling = NullValueHandling.Ignore)]
            public bool? UseSettlementDateFromQuote { get; set; }

            [JsonProperty(PropertyName = "userDefinedBenchmarkPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? UserDefinedBenchmarkPrice { get; set; }

            [JsonProperty(PropertyName = "userDefinedBenchmarkYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? UserDefinedBenchmarkYieldPercent { get; set; }

            [JsonProperty(PropertyName = "userDefinedSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? UserDefinedSpreadBp { get; set; }

            [JsonProperty(PropertyName = "settlementConvention", NullValueHandling = NullValueHandling.Ignore)]
            public string SettlementConvention { get; set; }

            [JsonProperty(PropertyName = "reportCcy", NullValueHandling = NullValueHandling.Ignore)]
            public string ReportCcy { get; set; }

            /// <summary>
            /// A property named like its enum type. Inside this class it holds the request's price
            /// side, while the fxPriceSide field above uses the same enum separately.
            /// </summary>
            [JsonProperty(PropertyName = "priceSide", NullValueHandling = NullValueHandling.Ignore)]
            public PriceSide? PriceSide { get; set; }

            [JsonProperty(PropertyName = "redemptionDateType", NullValueHandling = NullValueHandling.Ignore)]
            public RedemptionDateType? RedemptionDateType { get; set; }

            [JsonProperty(PropertyName = "redemptionDate", NullValueHandling = NullValueHandling.Ignore)]
            public string RedemptionDate { get; set; }

            [JsonProperty(PropertyName = "yieldType", NullValueHandling = NullValueHandling.Ignore)]
            public YieldType? YieldType { get; set; }

            [JsonProperty(PropertyName = "taxOnIncomeGainPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? TaxOnIncomeGainPercent { get; set; }

            [JsonProperty(PropertyName = "taxOnCapitalGainPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? TaxOnCapitalGainPercent { get; set; }

            [JsonProperty(PropertyName = "taxOnYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? TaxOnYieldPercent { get; set; }

            [JsonProperty(PropertyName = "taxOnPricePercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? TaxOnPricePercent { get; set; }

            [JsonProperty(PropertyName = "concessionFee", NullValueHandling = NullValueHandling.Ignore)]
            public double? ConcessionFee { get; set; }

            [JsonProperty(PropertyName = "benchmarkYieldSelectionMode", NullValueHandling = NullValueHandling.Ignore)]
            public BenchmarkYieldSelectionMode? BenchmarkYieldSelectionMode { get; set; }

            [JsonProperty(PropertyName = "price", NullValueHandling = NullValueHandling.Ignore)]
            public double? Price { get; set; }

            [JsonProperty(PropertyName = "yieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? YieldPercent { get; set; }

            [JsonProperty(PropertyName = "cleanPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? CleanPrice { get; set; }

            [JsonProperty(PropertyName = "dirtyPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? DirtyPrice { get; set; }

            [JsonProperty(PropertyName = "netPrice", NullValueHandling = NullValueHandling.Ignore)]
            public double? NetPrice { get; set; }

            [JsonProperty(PropertyName = "cashAmount", NullValueHandling = NullValueHandling.Ignore)]
            public double? CashAmount { get; set; }

            [JsonProperty(PropertyName = "discountMarginBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? DiscountMarginBp { get; set; }

            [JsonProperty(PropertyName = "simpleMarginBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? SimpleMarginBp { get; set; }

            [JsonProperty(PropertyName = "neutralYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? NeutralYieldPercent { get; set; }

            [JsonProperty(PropertyName = "currentYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? CurrentYieldPercent { get; set; }

            [JsonProperty(PropertyName = "stripYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? StripYieldPercent { get; set; }

            [JsonProperty(PropertyName = "discountPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? DiscountPercent { get; set; }

            [JsonProperty(PropertyName = "zSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? ZSpreadBp { get; set; }

            [JsonProperty(PropertyName = "assetSwapSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? AssetSwapSpreadBp { get; set; }

            [JsonProperty(PropertyName = "optionAdjustedSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? OptionAdjustedSpreadBp { get; set; }

            [JsonProperty(PropertyName = "swapSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? SwapSpreadBp { get; set; }

            [JsonProperty(PropertyName = "swapYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? SwapYieldPercent { get; set; }

            [JsonProperty(PropertyName = "ratingSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? RatingSpreadBp { get; set; }

            [JsonProperty(PropertyName = "ratingBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? RatingBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "sectorRatingSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? SectorRatingSpreadBp { get; set; }

            [JsonProperty(PropertyName = "sectorRatingBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? SectorRatingBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "edsfSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? EdsfSpreadBp { get; set; }

            [JsonProperty(PropertyName = "edsfBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? EdsfBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "issuerSpreadBp", NullValueHandling = NullValueHandling.Ignore)]
            public double? IssuerSpreadBp { get; set; }

            [JsonProperty(PropertyName = "issuerBenchmarkCurveYieldPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? IssuerBenchmarkCurveYieldPercent { get; set; }

            [JsonProperty(PropertyName = "projectedIndexPercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? ProjectedIndexPercent { get; set; }

            [JsonProperty(PropertyName = "iborRatePercent", NullValueHandling = NullValueHandling.Ignore)]
            public double? IborRatePercent { get; set; }

            [JsonProperty(PropertyName = "iborSpotLag", NullValueHandling = NullValueHandling.Ignore)]
            public string IborSpotLag { get; set; }

            [JsonProperty(PropertyName = "marketValueFeesInDealCcy", NullValueHandling = NullValueHandling.Ignore)]
            public double? MarketValueFeesInDealCcy { get; set; }

            [JsonProperty(PropertyName = "marketValueInDealCcy", NullValueHandling = NullValueHandling.Ignore)]
            public double? MarketValueInDealCcy { get; set; }

            [JsonProperty(PropertyName = "marketValueInReportCcy", NullValueHandling = NullValueHandling.Ignore)]
            public double? MarketValueInReportCcy { get; set; }

            [JsonProperty(PropertyName = "projectedIndexCalculationMethod", NullValueHandling = NullValueHandling.Ignore)]
            public ProjectedIndexCalculationMethod? ProjectedIndexCalculationMethod { get; set; }

            [JsonProperty(PropertyName = "computeCashFlowFromIssueDate", NullValueHandling = NullValueHandling.Ignore)]
            public bool? ComputeCashFlowFromIssueDate { get; set; }

            /// <summary>
            /// Held through the rounding params interface. Serialize includes it only when the
            /// runtime object also implements IFinancialAssetType.
            /// </summary>
            [JsonProperty(PropertyName = "roundingParameters", NullValueHandling = NullValueHandling.Ignore)]
            public IRoundingParametersParams RoundingParameters { get; set; }

            [JsonProperty(PropertyName = "computeCashFlowWithReportCcy", NullValueHandling = NullValueHandling.Ignore)]
            public bool? ComputeCashFlowWithReportCcy { get; set; }

            /// <summary>
            /// Walks the fields in a fixed order and adds a key only for those that are non-null.
            /// JObject keeps insertion order, so the keys come out in this order rather than in
            /// declaration order. Each key is added at most once per call, and a new JObject is
            /// created each time.
            /// </summary>
            public JToken Serialize()
            {
                // Starts empty; if no setter was called, the result is "{}".
                var pricing = new JObject();
                // AddIfExists receives the nullable boxed as object, and an unset double? boxes to
                // null, so the lambda never runs for it. If 99.5 was set, the lambda adds
                // "adjustedCleanPrice": 99.5 through JToken's implicit conversion from double?.
                AddIfExists(AdjustedCleanPrice, () => pricing.Add("adjustedCleanPrice", AdjustedCleanPrice));
                AddIfExists(AdjustedDirtyPrice, () => pricing.Add("adjustedDirtyPrice", AdjustedDirtyPrice));
                AddIfExists(AdjustedYieldPercent, () => pricing.Add("adjustedYieldPercent", AdjustedYieldPercent));
                // A stored false boxes to a non-null object, so the key is written with value
                // false.
                AddIfExists(ApplyTaxToFullPricing, () => pricing.Add("applyTaxToFullPricing", ApplyTaxToFullPricing));
                // String fields are checked for null only, so an empty string passes and is
                // written as "".
                AddIfExists(ValuationDate, () => pricing.Add("valuationDate", ValuationDate));
                AddIfExists(MarketDataDate, () => pricing.Add("marketDataDate", MarketDataDate));
                AddIfExists(BenchmarkAtIssuePrice, () => pricing.Add("benchmarkAtIssuePrice", BenchmarkAtIssuePrice));
                AddIfExists(BenchmarkAtIssueRic, () => pricing.Add("benchmarkAtIssueRic", BenchmarkAtIssueRic));
                AddIfExists(BenchmarkAtIssueSpreadBp, () => pricing.Add("benchmarkAtIssueSpreadBp", BenchmarkAtIssueSpreadBp));
                AddIfExists(BenchmarkAtIssueYieldPercent, () => pricing.Add("benchmarkAtIssueYieldPercent", BenchmarkAtIssueYieldPercent));
                AddIfExists(BenchmarkAtRedemptionPrice, () => pricing.Add("benchmarkAtRedemptionPrice", BenchmarkAtRedemptionPrice));
                AddIfExists(BenchmarkAtRedemptionSpreadBp, () => pricing.Add("benchmarkAtRedemptionSpreadBp", BenchmarkAtRedemptionSpreadBp));
                AddIfExists(BenchmarkAtRedemptionYieldPercent, () => pricing.Add("benchmarkAtRedemptionYieldPercent", BenchmarkAtRedemptionYieldPercent));
                AddIfExists(EfpBenchmarkPrice, () => pricing.Add("efpBenchmarkPrice", EfpBenchmarkPrice));
                AddIfExists(EfpBenchmarkRic, () => pricing.Add("efpBenchmarkRic", EfpBenchmarkRic));
                AddIfExists(EfpBenchmarkYieldPercent, () => pricing.Add("efpBenchmarkYieldPercent", EfpBenchmarkYieldPercent));
                AddIfExists(EfpSpreadBp, () => pricing.Add("efpSpreadBp", EfpSpreadBp));
                // ToString runs only after the null check, so it yields the enum member name
                // rather than the empty string a null nullable would give. A value with no named
                // member would print as its number.
                AddIfExists(FxPriceSide, () => pricing.Add("fxPriceSide", FxPriceSide.ToString()));
                AddIfExists(GovCountryBenchmarkCurvePrice, () => pricing.Add("govCountryBenchmarkCurvePrice", GovCountryBenchmarkCurvePrice));
                AddIfExists(GovCountryBenchmarkCurveYieldPercent, () => pricing.Add("govCountryBenchmarkCurveYieldPercent", GovCountryBenchmarkCurveYieldPercent));
                AddIfExists(GovCountrySpreadBp, () => pricing.Add("govCountrySpreadBp", GovCountrySpreadBp));
                AddIfExists(GovernmentBenchmarkCurvePrice, () => pricing.Add("governmentBenchmarkCurvePrice", GovernmentBenchmarkCurvePrice));
                AddIfExists(GovernmentBenchmarkCurveYieldPercent, () => pricing.Add("governmentBenchmarkCurveYieldPercent", GovernmentBenchmarkCurveYieldPercent));
                AddIfExists(GovernmentSpreadBp, () => pricing.Add("governmentSpreadBp", GovernmentSpreadBp));
                AddIfExists(OisZcBenchmarkCurveYieldPercent, () => pricing.Add("oisZcBenchmarkCurveYieldPercent", OisZcBenchmarkCurveYieldPercent));
                AddIfExists(OisZcSpreadBp, () => pricing.Add("oisZcSpreadBp", OisZcSpreadBp));
                // Enum fields, unlike the numeric ones, are converted to strings first, so the
                // JSON carries a name, not a number.
                AddIfExists(QuoteFallbackLogic, () => pricing.Add("quoteFallbackLogic", QuoteFallbackLogic.ToString()));
                AddIfExists(QuotedPrice, () => pricing.Add("quotedPrice", QuotedPrice));
                AddIfExists(SwapBenchmarkCurveYieldPercent, () => pricing.Add("swapBenchmarkCurveYieldPercent", SwapBenchmarkCurveYieldPercent));
                AddIfExists(TaxOnCouponPercent, () => pricing.Add("taxOnCouponPercent", TaxOnCouponPercent));
                // The date text is written exactly as stored, whether it came from the "O"
                // formatting or from a caller's string.
                AddIfExists(TradeDate, () => pricing.Add("tradeDate", TradeDate));
                AddIfExists(UseSettlementDateFromQuote, () => pricing.Add("useSettlementDateFromQuote", UseSettlementDateFromQuote));
                AddIfExists(UserDefinedBenchmarkPrice, () => pricing.Add("userDefinedBenchmarkPrice", UserDefinedBenchmarkPrice));
                AddIfExists(UserDefinedBenchmarkYieldPercent, () => pricing.Add("userDefinedBenchmarkYieldPercent", UserDefinedBenchmarkYieldPercent));
                AddIfExists(UserDefinedSpreadBp, () => pricing.Add("userDefinedSpreadBp", UserDefinedSpreadBp));
                AddIfExists(SettlementConvention, () => pricing.Add("settlementConvention", SettlementConvention));
                AddIfExists(ReportCcy, () => pricing.Add("reportCcy", ReportCcy));
                // Here PriceSide refers to the property of this class, so its current value is
                // what gets written.
                AddIfExists(PriceSide, () => pricing.Add("priceSide", PriceSide.ToString()));
                AddIfExists(RedemptionDateType, () => pricing.Add("redemptionDateType", RedemptionDateType.ToString()));
                AddIfExists(RedemptionDate, () => pricing.Add("redemptionDate", RedemptionDate));
                AddIfExists(YieldType, () => pricing.Add("yieldType", YieldType.ToString()));
                AddIfExists(TaxOnIncomeGainPercent, () => pricing.Add("taxOnIncomeGainPercent", TaxOnIncomeGainPercent));
                AddIfExists(TaxOnCapitalGainPercent, () => pricing.Add("taxOnCapitalGainPercent", TaxOnCapitalGainPercent));
                AddIfExists(TaxOnYieldPercent, () => pricing.Add("taxOnYieldPercent", TaxOnYieldPercent));
                AddIfExists(TaxOnPricePercent, () => pricing.Add("taxOnPricePercent", TaxOnPricePercent));
                AddIfExists(ConcessionFee, () => pricing.Add("concessionFee", ConcessionFee));
                // Like the other enum fields, written as its member name.
                AddIfExists(BenchmarkYieldSelectionMode, () => pricing.Add("benchmarkYieldSelectionMode", BenchmarkYieldSelectionMode.ToString()));
                AddIfExists(Price, () => pricing.Add("price", Price));
                AddIfExists(YieldPercent, () => pricing.Add("yieldPercent", YieldPercent));
                AddIfExists(CleanPrice, () => pricing.Add("cleanPrice", CleanPrice));
                AddIfExists(DirtyPrice, () => pricing.Add("dirtyPrice", DirtyPrice));
                AddIfExists(NetPrice, () => pricing.Add("netPrice", NetPrice));
                AddIfExists(CashAmount, () => pricing.Add("cashAmount", CashAmount));
                AddIfExists(DiscountMarginBp, () => pricing.Add("discountMarginBp", DiscountMarginBp));
                AddIfExists(SimpleMarginBp, () => pricing.Add("simpleMarginBp", SimpleMarginBp));
                AddIfExists(NeutralYieldPercent, () => pricing.Add("neutralYieldPercent", NeutralYieldPercent));
                AddIfExists(CurrentYieldPercent, () => pricing.Add("currentYieldPercent", CurrentYieldPercent));
                AddIfExists(StripYieldPercent, () => pricing.Add("stripYieldPercent", StripYieldPercent));
                AddIfExists(DiscountPercent, () => pricing.Add("discountPercent", DiscountPercent));
                AddIfExists(ZSpreadBp, () => pricing.Add("zSpreadBp", ZSpreadBp));
                AddIfExists(AssetSwapSpreadBp, () => pricing.Add("assetSwapSpreadBp", AssetSwapSpreadBp));
                AddIfExists(OptionAdjustedSpreadBp, () => pricing.Add("optionAdjustedSpreadBp", OptionAdjustedSpreadBp));
                AddIfExists(SwapSpreadBp, () => pricing.Add("swapSpreadBp", SwapSpreadBp));
                AddIfExists(SwapYieldPercent, () => pricing.Add("swapYieldPercent", SwapYieldPercent));
                AddIfExists(RatingSpreadBp, () => pricing.Add("ratingSpreadBp", RatingSpreadBp));
                AddIfExists(RatingBenchmarkCurveYieldPercent, () => pricing.Add("ratingBenchmarkCurveYieldPercent", RatingBenchmarkCurveYieldPercent));
                AddIfExists(SectorRatingSpreadBp, () => pricing.Add("sectorRatingSpreadBp", SectorRatingSpreadBp));
                AddIfExists(SectorRatingBenchmarkCurveYieldPercent, () => pricing.Add("sectorRatingBenchmarkCurveYieldPercent", SectorRatingBenchmarkCurveYieldPercent));
                AddIfExists(EdsfSpreadBp, () => pricing.Add("edsfSpreadBp", EdsfSpreadBp));
                AddIfExists(EdsfBenchmarkCurveYieldPercent, () => pricing.Add("edsfBenchmarkCurveYieldPercent", EdsfBenchmarkCurveYieldPercent));
                AddIfExists(IssuerSpreadBp, () => pricing.Add("issuerSpreadBp", IssuerSpreadBp));
                AddIfExists(IssuerBenchmarkCurveYieldPercent, () => pricing.Add("issuerBenchmarkCurveYieldPercent", IssuerBenchmarkCurveYieldPercent));
                AddIfExists(ProjectedIndexPercent, () => pricing.Add("projectedIndexPercent", ProjectedIndexPercent));
                AddIfExists(IborRatePercent, () => pricing.Add("iborRatePercent", IborRatePercent));
                AddIfExists(IborSpotLag, () => pricing.Add("iborSpotLag", IborSpotLag));
                AddIfExists(MarketValueFeesInDealCcy, () => pricing.Add("marketValueFeesInDealCcy", MarketValueFeesInDealCcy));
                AddIfExists(MarketValueInDealCcy, () => pricing.Add("marketValueInDealCcy", MarketValueInDealCcy));
                AddIfExists(MarketValueInReportCcy, () => pricing.Add("marketValueInReportCcy", MarketValueInReportCcy));
                AddIfExists(ProjectedIndexCalculationMethod, () => pricing.Add("projectedIndexCalculationMethod", ProjectedIndexCalculationMethod.ToString()));
                // Booleans are added as JSON true or false through the nullable bool conversion.
                AddIfExists(ComputeCashFlowFromIssueDate, () => pricing.Add("computeCashFlowFromIssueDate", ComputeCashFlowFromIssueDate));

                // The pattern match fails for a null reference and for an object that does not
                // implement IFinancialAssetType. In both cases the "roundingParameters" key is
                // left out without any error.
                if (RoundingParameters is IFinancialAssetType roundingParams)
                {
                    // The nested settings are produced by the rounding object's own Serialize, so
                    // their keys and null rules are whatever that method applies.
                    pricing.Add("roundingParameters", roundingParams.Serialize());
                }

                // Added after the rounding block, so when both are present this key follows
                // "roundingParameters" in the output.
                AddIfExists(ComputeCashFlowWithReportCcy, () => pricing.Add("computeCashFlowWithReportCcy", ComputeCashFlowWithReportCcy));
                // Returned as JToken, though it is always a JObject.
                return pricing;
            }

            /// <summary>
            /// Taking object boxes each nullable, and Nullable boxing turns an empty value into a
            /// null reference, so one null check covers doubles, bools, enums and strings. The
            /// Action defers both Add and any ToString until the field is known to be set.
            /// </summary>
            private static void AddIfExists(object field, System.Action addToInstrument)
            {
                // Only null is treated as missing: 0, false, an empty string or a default enum
                // member all pass.
                if (field == null)
                {
                    return;
                }

                // The callback runs at most once per field, adding that field's key to the object
                // being built.
                addToInstrument();
            }
        }
    }
}
