/*
 * Builder for a binary definition that requires a binary type and level at construction and lets
 * an up/down direction and a notional amount be chained on. Params.Serialize always writes type
 * and level and adds the two optional values only when they were set.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionEtiBinaryDefinition : OptionEti.IEtiBinaryDefinition
    {
        /// <summary>
        /// Properties exposes this instance itself, so later setter calls still affect a definition
        /// already attached to an OptionEtiDefinition.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        public OptionEtiBinaryDefinition(OptionEti.BinaryType type, double level)
        {
            RequestParams.BinaryType = type;
            RequestParams.Level = level;
        }

        public OptionEti.IEtiBinaryDefinition NotionalAmount(double amount)
        {
            RequestParams.NotionalAmount = amount;
            return this;
        }

        public OptionEti.IEtiBinaryDefinition UpOrDown(Option.UpOrDown upOrDown)
        {
            RequestParams.UpOrDown = upOrDown;
            return this;
        }

        public OptionEti.IEtiBinaryDefinitionParams Properties => RequestParams;

        internal class Params : OptionEti.IEtiBinaryDefinitionParams, IFinancialAssetType
        {
            public OptionEti.BinaryType BinaryType { get; set; }
            public double Level { get; set; }
            public Option.UpOrDown? UpOrDown { get; set; }
            public double? NotionalAmount { get; set; }

            public JToken Serialize()
            {
                JObject body = new JObject
                {
                    { "binaryType", BinaryType.ToString() },
                    { "level", Level },
                };
                if (UpOrDown.HasValue)
                {
                    body.Add("upOrDown", UpOrDown.ToString());
                }

                if (NotionalAmount.HasValue)
                {
                    // Written as a JSON number; a notional of zero is still sent, because only
                    // null is skipped.
                    body.Add("notionalAmount", NotionalAmount);
                }

                return body;
            }
        }
    }
}
