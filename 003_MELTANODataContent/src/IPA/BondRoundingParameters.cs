/*
 * Collects bond rounding settings through chained setter calls and turns them into a JSON object
 * for a request. Each setter stores its argument in one private Params instance and returns the
 * same builder, so calls can be chained in any order. A later call to the same setter replaces the
 * earlier value. Properties hands out that same Params instance, so it reflects every setter call
 * made so far. Serialize delegates to Params.Serialize, which writes only the settings that were
 * given.
 */
using Newtonsoft.Json.Linq;

using static MELTANO.Data.Content.IPA.Bond;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// Rounding Parameters
    /// </summary>
    internal class BondRoundingParameters : IRoundingParameters
    {
        /// <summary>
        /// Rounding Parameters configured with specified values.
        /// </summary>
        public IRoundingParametersParams Properties => RequestParams;


        /// <inheritdoc/>
        public IRoundingParameters AccruedRounding(Rounding accrued)
        {
            // The setters take non-nullable values, so once a setting is given it cannot be reset
            // to null through this builder and will always appear in the serialized output.
            RequestParams.AccruedRounding = accrued;
            return this;
        }

        /// <inheritdoc/>
        public IRoundingParameters AccruedRoundingType(RoundingType type)
        {
            RequestParams.AccruedRoundingType = type;
            return this;
        }

        /// <inheritdoc/>
        public IRoundingParameters PriceRounding(Rounding price)
        {
            RequestParams.PriceRounding = price;
            return this;
        }

        /// <inheritdoc/>
        public IRoundingParameters PriceRoundingType(RoundingType type)
        {
            RequestParams.PriceRoundingType = type;
            return this;
        }

        /// <inheritdoc/>
        public IRoundingParameters SpreadRounding(Rounding price)
        {
            RequestParams.SpreadRounding = price;
            return this;
        }

        /// <inheritdoc/>
        public IRoundingParameters SpreadRoundingType(RoundingType type)
        {
            RequestParams.SpreadRoundingType = type;
            return this;
        }

        /// <inheritdoc/>
        public IRoundingParameters YieldRounding(Rounding yield)
        {
            RequestParams.YieldRounding = yield;
            return this;
        }

        /// <inheritdoc/>
        public IRoundingParameters YieldRoundingType(RoundingType type)
        {
            RequestParams.YieldRoundingType = type;
            return this;
        }

        /// <inheritdoc/>
        public JToken Serialize() => RequestParams.Serialize();

        /// <summary>
        /// Created once per builder and never replaced here; the setters, Properties and Serialize
        /// all share this instance.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();


        internal class Params : IRoundingParametersParams, IFinancialAssetType
        {
            /// <summary>
            /// These are nullable so an unset setting can be told apart from any real value and
            /// left out of the JSON.
            /// </summary>
            public Rounding? AccruedRounding { get; set; }
            public RoundingType? AccruedRoundingType { get; set; }
            public Rounding? PriceRounding { get; set; }
            public RoundingType? PriceRoundingType { get; set; }
            public Rounding? SpreadRounding { get; set; }
            public RoundingType? SpreadRoundingType { get; set; }
            public Rounding? YieldRounding { get; set; }
            public RoundingType? YieldRoundingType { get; set; }

            /// <inheritdoc/>
            public JToken Serialize()
            {
                // A new object is built on each call, so setter calls made after an earlier
                // Serialize still show up in the next result. With nothing set, the object stays
                // empty.
                var jsonObject = new JObject();

                // Each value is written as its ToString() text under a camelCase key; with only
                // PriceRounding set, for example, the result holds the single key priceRounding.
                if (AccruedRounding != null)
                    jsonObject.Add("accruedRounding", AccruedRounding.ToString());
                if (AccruedRoundingType != null)
                    jsonObject.Add("accruedRoundingType", AccruedRoundingType.ToString());
                if (PriceRounding != null)
                    jsonObject.Add("priceRounding", PriceRounding.ToString());
                if (PriceRoundingType != null)
                    jsonObject.Add("priceRoundingType", PriceRoundingType.ToString());
                if (SpreadRounding != null)
                    jsonObject.Add("spreadRounding", SpreadRounding.ToString());
                if (SpreadRoundingType != null)
                    jsonObject.Add("spreadRoundingType", SpreadRoundingType.ToString());
                if (YieldRounding != null)
                    jsonObject.Add("yieldRounding", YieldRounding.ToString());
                if (YieldRoundingType != null)
                    jsonObject.Add("yieldRoundingType", YieldRoundingType.ToString());

                return jsonObject;
            }
        }
    }
}
