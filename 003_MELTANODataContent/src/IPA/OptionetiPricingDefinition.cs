/*
 * Gathers the optional pricing inputs of an option request under OptionEti through chained
 * setters, each of which writes one field of a private Params object and returns the builder
 * itself. Nothing is required: a new builder serializes to an empty JSON object, and each setter
 * call adds at most one key. Properties gives read access to the same Params instance, and
 * Serialize on the builder forwards to Params.Serialize, so both views always reflect the latest
 * setter calls. The option and the underlying each carry their own price side and time stamp, set
 * independently.
 */
using System;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionEtiPricingDefinition : OptionEti.IEtiPricingDefintion, IPricingParameters
    {
        /// <summary>
        /// Returns the live Params object rather than a snapshot.
        /// </summary>
        public OptionEti.IEtiPricingDefinitionParams Properties { get { return this.RequestParams; } }

        private Params RequestParams { get; set; } = new Params();

        public OptionEti.IEtiPricingDefintion DividendType(OptionEti.DividendType type)
        {
            RequestParams.DividendType = type;
            return this;
        }

        /// <summary>
        /// Percent values such as this dividend yield, the volatility and the risk-free rate are
        /// stored exactly as passed, with no scaling or range check.
        /// </summary>
        public OptionEti.IEtiPricingDefintion DividendYieldPercent(double dividend)
        {
            RequestParams.DividendYieldPercent = dividend;
            return this;
        }

        /// <summary>
        /// Stores the date in the round-trip "O" format. The string overload stores the caller's
        /// text unchanged, so the caller is responsible for its format.
        /// </summary>
        public OptionEti.IEtiPricingDefintion MarketDataDate(DateTime date)
        {
            RequestParams.MarketDataDate = $"{date:O}";
            return this;
        }

        public OptionEti.IEtiPricingDefintion MarketDataDate(string date)
        {
            RequestParams.MarketDataDate = date;
            return this;
        }

        public OptionEti.IEtiPricingDefintion MarketValueInDealCcy(double value)
        {
            RequestParams.MarketValueInDealCcy = value;
            return this;
        }

        /// <summary>
        /// Sets the price side for the option itself. UnderlyingPriceSide keeps a separate value of
        /// the same enum for the underlying.
        /// </summary>
        public OptionEti.IEtiPricingDefintion OptionPriceSide(OptionEti.PriceSide type)
        {
            RequestParams.OptionPriceSide = type;
            return this;
        }

        /// <summary>
        /// The selection is an Option.OptionSelection value and is later serialized by its member
        /// name.
        /// </summary>
        public OptionEti.IEtiPricingDefintion OptionTimeStamp(Option.OptionSelection selection)
        {
            RequestParams.OptionTimeStamp = selection;
            return this;
        }

        public OptionEti.IEtiPricingDefintion PricingModelType(OptionEti.PricingModelType type)
        {
            RequestParams.PricingModelType = type;
            return this;
        }

        public OptionEti.IEtiPricingDefintion ReportCcy(string value)
        {
            RequestParams.ReportCcy = value;
            return this;
        }

        public OptionEti.IEtiPricingDefintion RiskFreeRatePercent(double rate)
        {
            RequestParams.RiskFreeRatePercent = rate;
            return this;
        }

        /// <summary>
        /// The underlying price is a plain value with no side attached; UnderlyingPriceSide is set
        /// separately.
        /// </summary>
        public OptionEti.IEtiPricingDefintion UnderlyingPrice(double price)
        {
            RequestParams.UnderlyingPrice = price;
            return this;
        }

        public OptionEti.IEtiPricingDefintion UnderlyingPriceSide(OptionEti.PriceSide type)
        {
            RequestParams.UnderlyingPriceSide = type;
            return this;
        }

        public OptionEti.IEtiPricingDefintion UnderlyingTimeStamp(Option.OptionSelection selection)
        {
            RequestParams.UnderlyingTimeStamp = selection;
            return this;
        }

        public OptionEti.IEtiPricingDefintion ValuationDate(DateTime date)
        {
            RequestParams.ValuationDate = $"{date:O}";
            return this;
        }

        public OptionEti.IEtiPricingDefintion ValuationDate(string date)
        {
            RequestParams.ValuationDate = date;
            return this;
        }

        public OptionEti.IEtiPricingDefintion VolatilityPercent(double volatility)
        {
            RequestParams.VolatilityPercent = volatility;
            return this;
        }

        public OptionEti.IEtiPricingDefintion VolatilityType(OptionEti.VolatilityType type)
        {
            RequestParams.VolatilityType = type;
            return this;
        }

        /// <summary>
        /// Delegates to Params, so the builder and its Properties view produce the same JSON from
        /// one set of fields.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Serialize()
        {
            return RequestParams.Serialize();
        }

        /// <summary>
        /// Every field is nullable or a reference so that "not set" can be told apart from a real
        /// value such as 0. The Serialize method below relies on this to omit unset fields.
        /// </summary>
        internal class Params : OptionEti.IEtiPricingDefinitionParams, IFinancialAssetType
        {
            public string ValuationDate { get; set; }

            public string MarketDataDate { get; set; }

            public string ReportCcy { get; set; }

            public double? MarketValueInDealCcy { get; set; }

            public OptionEti.PricingModelType? PricingModelType { get; set; }

            public OptionEti.DividendType? DividendType { get; set; }

            public double? DividendYieldPercent { get; set; }

            public double? VolatilityPercent { get; set; }

            public double? RiskFreeRatePercent { get; set; }

            public double? UnderlyingPrice { get; set; }

            public OptionEti.VolatilityType? VolatilityType { get; set; }

            public OptionEti.PriceSide? OptionPriceSide { get; set; }

            public Option.OptionSelection? OptionTimeStamp { get; set; }

            public OptionEti.PriceSide? UnderlyingPriceSide { get; set; }

            public Option.OptionSelection? UnderlyingTimeStamp { get; set; }

            /// <summary>
            /// Each key is added only when its field is non-null, in the fixed order of the checks
            /// below. Enum fields are written via ToString, which gives the member name rather than
            /// the numeric value. For example, setting only ReportCcy and VolatilityPercent yields
            /// an object with exactly those two keys.
            /// </summary>
            public Newtonsoft.Json.Linq.JToken Serialize()
            {
                var jv = new Newtonsoft.Json.Linq.JObject();

                if (ValuationDate != null)
                {
                    jv.Add("valuationDate", ValuationDate);
                }

                if (MarketDataDate != null)
                {
                    jv.Add("marketDataDate", MarketDataDate);
                }

                if (ReportCcy != null)
                {
                    jv.Add("reportCcy", ReportCcy);
                }

                if (MarketValueInDealCcy != null)
                {
                    jv.Add("MarketValueInDealCcy", MarketValueInDealCcy);
                }

                if (PricingModelType != null)
                {
                    jv.Add("pricingModelType", PricingModelType.ToString());
                }

                if (DividendType != null)
                {
                    jv.Add("dividendType", DividendType.ToString());
                }

                if (DividendYieldPercent != null)
                {
                    jv.Add("dividendYieldPercent", DividendYieldPercent);
                }

                if (VolatilityPercent != null)
                {
                    jv.Add("volatilityPercent", VolatilityPercent);
                }

                if (RiskFreeRatePercent != null)
                {
                    jv.Add("riskFreeRatePercent", RiskFreeRatePercent);
                }

                if (UnderlyingPrice != null)
                {
                    jv.Add("underlyingPrice", UnderlyingPrice);
                }

                if (VolatilityType != null)
                {
                    jv.Add("volatilityType", VolatilityType.ToString());
                }

                if (OptionPriceSide != null)
                {
                    jv.Add("OptionPriceSide", OptionPriceSide.ToString());
                }

                if (OptionTimeStamp != null)
                {
                    jv.Add("optionTimeStamp", OptionTimeStamp.ToString());
                }

                if (UnderlyingPriceSide != null)
                {
                    jv.Add("underlyingPriceSide", UnderlyingPriceSide.ToString());
                }

                if (UnderlyingTimeStamp != null)
                {
                    jv.Add("underlyingTimeStamp", UnderlyingTimeStamp.ToString());
                }

                return jv;
            }
        }
    }
}
