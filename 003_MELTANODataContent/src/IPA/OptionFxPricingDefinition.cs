/*
 * Gathers the pricing parameters of an FX option request through a fluent builder and turns them
 * into a JSON object. Each setter writes into the single Params held by RequestParams and returns
 * the same builder, so calls can be chained, and calling a setter again overwrites the earlier
 * value. Serialize passes straight through to Params.Serialize, which adds a property only for
 * values that are not null. Properties exposes that same Params instance, so edits made through it
 * appear in the next Serialize. A bid/ask/mid argument is stored as its Properties object and is
 * written out only when that object also implements IFinancialAssetType.
 */
using System;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// Pricing parameters of an FX option request. Every setter writes into one Params instance, and
    /// only the values set reach the serialized "pricingParameters" object.
    /// </summary>
    internal class OptionFxPricingDefinition : OptionFx.IFxPricingDefinition
    {
        /// <summary>
        /// Getter-only and created once, so every setter, Properties and Serialize work on the same
        /// instance for the builder's whole life.
        /// </summary>
        private Params RequestParams { get; } = new Params();

        /// <summary>
        /// Returns the live Params, not a copy. Assigning through this interface has the same
        /// effect as calling the builder methods.
        /// </summary>
        public OptionFx.IFxPricingDefinitionParams Properties => RequestParams;

        public JToken Serialize() => RequestParams.Serialize();

        public OptionFx.IFxPricingDefinition ValuationDate(DateTime date)
        {
            // The "O" round-trip format keeps fractional seconds. It appends "Z" for a Utc
            // DateTime, an offset for Local, and nothing for Unspecified, so the Kind of the
            // argument decides what the service receives.
            RequestParams.ValuationDate = $"{date:O}";
            return this;
        }

        public OptionFx.IFxPricingDefinition ValuationDate(string date)
        {
            // The text is stored unchecked. Null clears the value, and Serialize then leaves
            // valuationDate out.
            RequestParams.ValuationDate = date;
            return this;
        }

        public OptionFx.IFxPricingDefinition MarketDataDate(DateTime date)
        {
            // Formatted the same way as ValuationDate(DateTime), so the DateTime's Kind decides
            // the suffix.
            RequestParams.MarketDataDate = $"{date:O}";
            return this;
        }

        public OptionFx.IFxPricingDefinition MarketDataDate(string date)
        {
            // Passed through as given. Null removes marketDataDate from the output.
            RequestParams.MarketDataDate = date;
            return this;
        }

        public OptionFx.IFxPricingDefinition ReportCcy(string value)
        {
            // No check on the currency code. An empty string is not null, so it would still be
            // sent.
            RequestParams.ReportCcy = value;
            return this;
        }

        public OptionFx.IFxPricingDefinition CutoffTimeZone(OptionFx.CutoffTimeZone cuttoff)
        {
            // Kept as a nullable enum and written out with ToString once set.
            RequestParams.CutoffTimeZone = cuttoff;
            return this;
        }

        public OptionFx.IFxPricingDefinition CutoffTime(string cuttoff)
        {
            // Free text that is sent as given, independently of cutoffTimeZone.
            RequestParams.CutoffTime = cuttoff;
            return this;
        }

        public OptionFx.IFxPricingDefinition MarketValueInDealCcy(double value)
        {
            // Lands in a double?, so once this is called the value is always serialized, 0
            // included. Only null means not set.
            RequestParams.MarketValueInDealCcy = value;
            return this;
        }

        public OptionFx.IFxPricingDefinition PricingModelType(OptionFx.PricingModelType value)
        {
            // Like the other enum setters, this can only set a value; nothing here resets it to
            // null apart from assigning through Properties.
            RequestParams.PricingModelType = value;
            return this;
        }

        public OptionFx.IFxPricingDefinition PriceSide(OptionFx.PriceSide value)
        {
            RequestParams.PriceSide = value;
            return this;
        }

        public OptionFx.IFxPricingDefinition VolatilityModel(OptionFx.VolatilityModel value)
        {
            RequestParams.VolatilityModel = value;
            return this;
        }

        public OptionFx.IFxPricingDefinition FxSwapCalculationMethod(OptionFx.SwapCalculationMethod value)
        {
            RequestParams.FxSwapCalculationMethod = value;
            return this;
        }

        public OptionFx.IFxPricingDefinition FxSpotObject(OptionFx.IBidAskMid side)
        {
            // Only the argument's Properties object is kept, not the IBidAskMid itself. A null
            // argument fails here on the dereference.
            RequestParams.FxSpotObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition AtmVolatilityObject(OptionFx.IBidAskMid side)
        {
            RequestParams.AtmVolatilityObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition RiskReversal10DObject(OptionFx.IBidAskMid side)
        {
            RequestParams.RiskReversal10DObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition RiskReversal25DObject(OptionFx.IBidAskMid side)
        {
            RequestParams.RiskReversal25DObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition Butterfly10DObject(OptionFx.IBidAskMid side)
        {
            RequestParams.Butterfly10DObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition Butterfly25DObject(OptionFx.IBidAskMid side)
        {
            RequestParams.Butterfly25DObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition ForwardPointsObject(OptionFx.IBidAskMid side)
        {
            RequestParams.ForwardPointsObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition ForeignDepositRatePercentObject(OptionFx.IBidAskMid side)
        {
            RequestParams.ForeignDepositRatePercentObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition DomesticDepositRatePercentObject(OptionFx.IBidAskMid side)
        {
            RequestParams.DomesticDepositRatePercentObject = side.Properties;
            return this;
        }

        public OptionFx.IFxPricingDefinition ImpliedVolatilityObject(OptionFx.IBidAskMid side)
        {
            RequestParams.ImpliedVolatilityObject = side.Properties;
            return this;
        }

        /// <summary>
        /// Implements IFinancialAssetType as well as the public params interface, which gives it
        /// the Serialize that the outer Serialize forwards to.
        /// </summary>
        internal class Params : OptionFx.IFxPricingDefinitionParams, IFinancialAssetType
        {
            public string ValuationDate { get; set; }
            public string MarketDataDate { get; set; }
            public string ReportCcy { get; set; }
            /// <summary>
            /// Value-type parameters are nullable so Serialize can tell "never set" apart from a
            /// default such as 0 or the first enum member.
            /// </summary>
            public double? MarketValueInDealCcy { get; set; }
            public OptionFx.PricingModelType? PricingModelType { get; set; }
            public OptionFx.PriceSide? PriceSide { get; set; }
            public OptionFx.VolatilityModel? VolatilityModel { get; set; }
            public OptionFx.SwapCalculationMethod? FxSwapCalculationMethod { get; set; }
            /// <summary>
            /// Typed as an interface. Serialize emits each of these only if the runtime object also
            /// implements IFinancialAssetType.
            /// </summary>
            public OptionFx.IBidAskMidParams FxSpotObject { get; set; }
            public OptionFx.IBidAskMidParams AtmVolatilityObject { get; set; }
            public OptionFx.IBidAskMidParams RiskReversal10DObject { get; set; }
            public OptionFx.IBidAskMidParams RiskReversal25DObject { get; set; }
            public OptionFx.IBidAskMidParams Butterfly10DObject { get; set; }
            public OptionFx.IBidAskMidParams Butterfly25DObject { get; set; }
            public OptionFx.IBidAskMidParams ForwardPointsObject { get; set; }
            public OptionFx.IBidAskMidParams ForeignDepositRatePercentObject { get; set; }
            public OptionFx.IBidAskMidParams DomesticDepositRatePercentObject { get; set; }
            public OptionFx.IBidAskMidParams ImpliedVolatilityObject { get; set; }
            public OptionFx.CutoffTimeZone? CutoffTimeZone { get; set; }
            public string CutoffTime { get; set; }

            /// <summary>
            /// Builds a new JObject on every call. Properties appear in the order of the checks
            /// below, not in the order the setters were called.
            /// </summary>
            public JToken Serialize()
            {
                // Enums go out by member name; bid/ask/mid objects by their own Serialize.
                var jv = new JObject();
                // Only null is skipped. An empty string still produces "valuationDate": "".
                if (ValuationDate != null)
                    jv.Add("valuationDate", ValuationDate);
                if (MarketDataDate != null)
                    jv.Add("marketDataDate", MarketDataDate);
                if (ReportCcy != null)
                    jv.Add("reportCcy", ReportCcy);
                if (MarketValueInDealCcy != null)
                    jv.Add("marketValueInDealCcy", MarketValueInDealCcy);
                // For an enum value cast from an integer that matches no member, ToString yields
                // the digits as text instead of a name.
                if (PricingModelType != null)
                    jv.Add("pricingModelType", PricingModelType.ToString());
                if (PriceSide != null)
                    jv.Add("priceSide", PriceSide.ToString());
                if (VolatilityModel != null)
                    jv.Add("volatilityModel", VolatilityModel.ToString());
                if (FxSwapCalculationMethod != null)
                    jv.Add("fxSwapCalculationMethod", FxSwapCalculationMethod.ToString());
                // The type pattern fails for null, so an unset object is skipped. A set object
                // whose type lacks IFinancialAssetType is skipped the same way, without an error.
                if (FxSpotObject is IFinancialAssetType fxSpotObject)
                    jv.Add("fxSpotObject", fxSpotObject.Serialize());
                if (AtmVolatilityObject is IFinancialAssetType atmVolatilityObject)
                    jv.Add("atmVolatilityObject", atmVolatilityObject.Serialize());
                if (RiskReversal10DObject is IFinancialAssetType riskReversal10DObject)
                    jv.Add("riskReversal10DObject", riskReversal10DObject.Serialize());
                if (RiskReversal25DObject is IFinancialAssetType riskReversal25DObject)
                    jv.Add("riskReversal25DObject", riskReversal25DObject.Serialize());
                if (Butterfly10DObject is IFinancialAssetType butterfly10DObject)
                    jv.Add("butterfly10DObject", butterfly10DObject.Serialize());
                if (Butterfly25DObject is IFinancialAssetType butterfly25DObject)
                    jv.Add("butterfly25DObject", butterfly25DObject.Serialize());
                if (ForwardPointsObject is IFinancialAssetType forwardPointsObject)
                    jv.Add("forwardPointsObject", forwardPointsObject.Serialize());
                if (ForeignDepositRatePercentObject is IFinancialAssetType foreignDepositRatePercentObject)
                    jv.Add("foreignDepositRatePercentObject", foreignDepositRatePercentObject.Serialize());
                if (DomesticDepositRatePercentObject is IFinancialAssetType domesticDepositRatePercentObject)
                    jv.Add("domesticDepositRatePercentObject", domesticDepositRatePercentObject.Serialize());
                if (ImpliedVolatilityObject is IFinancialAssetType impliedVolatilityObject)
                    jv.Add("impliedVolatilityObject", impliedVolatilityObject.Serialize());
                // cutoffTimeZone and cutoffTime come last in the object, after the bid/ask/mid
                // entries.
                if (CutoffTimeZone != null)
                    jv.Add("cutoffTimeZone", CutoffTimeZone.ToString());
                if (CutoffTime != null)
                    jv.Add("cutoffTime", CutoffTime);
                // With nothing set, the result is an empty JSON object.
                return jv;
            }
        }
    }
}
