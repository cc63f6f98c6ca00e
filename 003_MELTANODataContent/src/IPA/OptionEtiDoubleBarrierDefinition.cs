/*
 * Builder that pairs an upper and a lower barrier. An optional barrier mode is set by the
 * three-argument constructor and an optional in/out flag by chaining. Params.Serialize writes both
 * barriers by asking each one's Properties to serialize itself, then appends mode and in/out when
 * present.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionEtiDoubleBarrierDefinition : OptionEti.IEtiDoubleBarrierDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public OptionEtiDoubleBarrierDefinition(Option.IDoubleBarrierInfoDefinition barrierUp, Option.IDoubleBarrierInfoDefinition barrierDown, OptionEti.BarrierMode barrierMode)
        {
            RequestParams.BarrierUp = barrierUp;
            RequestParams.BarrierDown = barrierDown;
            RequestParams.BarrierMode = barrierMode;
        }

        /// <summary>
        /// Leaves BarrierMode null, so no barrierMode key is emitted.
        /// </summary>
        public OptionEtiDoubleBarrierDefinition(Option.IDoubleBarrierInfoDefinition barrierUp, Option.IDoubleBarrierInfoDefinition barrierDown)
        {
            RequestParams.BarrierUp = barrierUp;
            RequestParams.BarrierDown = barrierDown;
        }

        public OptionEti.IEtiDoubleBarrierDefinitionParams Properties => RequestParams;

        public OptionEti.IEtiDoubleBarrierDefinition InOrOut(Option.InOrOut inOrOut)
        {
            RequestParams.InOrOut = inOrOut;
            return this;
        }

        internal class Params : OptionEti.IEtiDoubleBarrierDefinitionParams, IFinancialAssetType
        {
            public OptionEti.BarrierMode? BarrierMode { get; set; }
            public Option.IDoubleBarrierInfoDefinition BarrierUp { get; set; }
            public Option.IDoubleBarrierInfoDefinition BarrierDown { get; set; }
            public Option.InOrOut? InOrOut { get; set; }

            public JToken Serialize()
            {
                // The null-conditional chain yields a null token, written as JSON null, when a
                // barrier or its Properties is null or the Properties object does not implement
                // IFinancialAssetType. The barrierUp and barrierDown keys are therefore always
                // present.
                JObject body = new JObject
                {
                    { "barrierUp", (BarrierUp?.Properties as IFinancialAssetType)?.Serialize() },
                    { "barrierDown", (BarrierDown?.Properties as IFinancialAssetType)?.Serialize() },
                };
                if (BarrierMode.HasValue)
                {
                    body.Add("barrierMode", BarrierMode.ToString());
                }

                if (InOrOut.HasValue)
                {
                    body.Add("inOrOut", InOrOut.ToString());
                }

                return body;
            }
        }
    }
}
