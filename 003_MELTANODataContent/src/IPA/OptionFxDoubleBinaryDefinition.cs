/*
 * Builds the double-binary part of an FX option. The constructor fixes the binary type and the
 * upper and lower triggers. Fluent setters add payout amount, payout currency and settlement type.
 * The nested Params object exposes the values and serializes them for OptionFxDefinition's
 * "doubleBinaryDefinition" key.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionFxDoubleBinaryDefinition : OptionFx.IFxDoubleBinaryDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        /// <summary>
        /// The two triggers are stored as given; nothing checks that triggerUp is above
        /// triggerDown.
        /// </summary>
        public OptionFxDoubleBinaryDefinition(OptionFx.DoubleBinaryType binaryType, double triggerUp, double triggerDown)
        {
            RequestParams.BinaryType = binaryType;
            RequestParams.TriggerUp = triggerUp;
            RequestParams.TriggerDown = triggerDown;
        }

        public OptionFx.IFxDoubleBinaryDefinitionParams Properties { get { return RequestParams; } }

        public OptionFx.IFxDoubleBinaryDefinition PayoutAmount(double amount)
        {
            RequestParams.PayoutAmount = amount;
            return this;
        }

        public OptionFx.IFxDoubleBinaryDefinition PayoutCcy(string ccy)
        {
            RequestParams.PayoutCcy = ccy;
            return this;
        }

        /// <summary>
        /// Unlike the single binary builder, this one exposes a setter for settlement type.
        /// </summary>
        public OptionFx.IFxDoubleBinaryDefinition SettlementType(OptionFx.SettlementType settlementType)
        {
            RequestParams.SettlementType = settlementType;
            return this;
        }

        internal class Params : OptionFx.IFxDoubleBinaryDefinitionParams, IFinancialAssetType
        {
            public OptionFx.DoubleBinaryType BinaryType { get; set; }
            public double TriggerUp { get; set; }
            public double TriggerDown { get; set; }
            public OptionFx.SettlementType? SettlementType { get; set; }
            public double? PayoutAmount { get; set; }
            public string PayoutCcy { get; set; }

            /// <summary>
            /// binaryType, triggerUp and triggerDown are always written. For example, triggers 1.2
            /// and 1.1 with a settlement type and no payout give four keys: binaryType, triggerUp
            /// 1.2, triggerDown 1.1 and settlementType as its member name.
            /// </summary>
            public JToken Serialize()
            {
                JObject j = new JObject { 
                    { "binaryType", BinaryType.ToString() },
                    { "triggerUp", TriggerUp },
                    { "triggerDown", TriggerDown },
                };

                if (SettlementType != null)
                    j.Add("settlementType", SettlementType.ToString());

                // Payout amount and currency are each added only when set, independently of each
                // other.
                if (PayoutAmount != null)
                    j.Add("payoutAmount", PayoutAmount!.Value);

                if (PayoutCcy != null)
                    j.Add("payoutCcy", PayoutCcy);

                return j;
            }
        }
    }
}
