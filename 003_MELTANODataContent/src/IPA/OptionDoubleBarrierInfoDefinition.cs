/*
 * Builds one barrier side fluently. The constructor sets the level, and InOrOut and RebateAmount
 * record optional values and return the same definition so calls can be chained. Params holds
 * these values; it is exposed read-only through Properties and turns them into the side's JSON
 * object in Serialize.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// One side (up or down) of a double barrier, shared by the ETI and FX option definitions. The
    /// level is always sent; in/out and rebate only when set.
    /// </summary>
    internal class OptionDoubleBarrierInfoDefinition : Option.IDoubleBarrierInfoDefinition
    {
        private Params RequestParams { get; } = new Params();

        public OptionDoubleBarrierInfoDefinition(double level)
        {
            RequestParams.Level = level;
        }

        /// <summary>
        /// Returns the live Params instance, so values set later by InOrOut or RebateAmount also
        /// show through a reference taken earlier.
        /// </summary>
        public Option.IDoubleBarrierInfoDefinitionParams Properties => RequestParams;

        public Option.IDoubleBarrierInfoDefinition InOrOut(Option.InOrOut inOrOut)
        {
            RequestParams.InOrOut = inOrOut;
            return this;
        }

        public Option.IDoubleBarrierInfoDefinition RebateAmount(double amount)
        {
            RequestParams.RebateAmount = amount;
            return this;
        }

        internal class Params : Option.IDoubleBarrierInfoDefinitionParams, IFinancialAssetType
        {
            public double Level { get; set; }
            public Option.InOrOut? InOrOut { get; set; }
            public double? RebateAmount { get; set; }

            public JToken Serialize()
            {
                var jv = new JObject
                {
                    { "level", Level }
                };
                // The enum goes out as its member name text, not its numeric value.
                if (InOrOut != null)
                    jv.Add("inOrOut", InOrOut.ToString());
                if (RebateAmount != null)
                    jv.Add("rebateAmount", RebateAmount);
                return jv;
            }
        }
    }
}
