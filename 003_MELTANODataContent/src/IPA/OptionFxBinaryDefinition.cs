/*
 * Builds the binary-payout part of an FX option request. The constructor fixes the binary type and
 * trigger. The fluent setters add a payout amount and currency. The nested Params object exposes
 * these values and renders them as JSON. OptionFxDefinition.BinaryDefinition stores Properties,
 * and its instrument serialization later calls Params.Serialize.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionFxBinaryDefinition : OptionFx.IFxBinaryDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public OptionFxBinaryDefinition(OptionFx.BinaryType binaryType, double trigger)
        {
            RequestParams.BinaryType = binaryType;
            RequestParams.Trigger = trigger;
        }

        public OptionFx.IFxBinaryDefinitionParams Properties { get { return RequestParams; } }

        /// <summary>
        /// Returns the same instance so that calls can be chained.
        /// </summary>
        public OptionFx.IFxBinaryDefinition PayoutAmount(double amount)
        {
            RequestParams.PayoutAmount = amount;
            return this;
        }

        public OptionFx.IFxBinaryDefinition PayoutCcy(string ccy)
        {
            RequestParams.PayoutCcy = ccy;
            return this;
        }

        /// <summary>
        /// Params implements IFinancialAssetType, and that is what lets OptionFxDefinition
        /// serialize it: a params object without that interface would be skipped silently.
        /// </summary>
        internal class Params : OptionFx.IFxBinaryDefinitionParams, IFinancialAssetType
        {
            public OptionFx.BinaryType BinaryType { get; set; }
            public double Trigger { get; set; }
            public OptionFx.SettlementType? SettlementType { get; set; }
            public double? PayoutAmount { get; set; }
            public string PayoutCcy { get; set; }

            /// <summary>
            /// binaryType and trigger are always written. The other keys appear only when set, e.g.
            /// a payout amount of 1000 with no currency gives binaryType, trigger and payoutAmount
            /// 1000. Enums are written as their member names.
            /// </summary>
            public JToken Serialize()
            {
                JObject j = new JObject
                {
                    { "binaryType", BinaryType.ToString() },
                    { "trigger", Trigger },
                };

                if (SettlementType != null)
                    j.Add("settlementType", SettlementType.ToString());

                if (PayoutAmount != null)
                    j.Add("payoutAmount", PayoutAmount!.Value);

                if (PayoutCcy != null)
                    j.Add("payoutCcy", PayoutCcy);

                return j;
            }
        }
    }
}
