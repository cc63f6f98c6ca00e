/*
 * Builds the double-barrier part of an FX option. The constructors take upper and lower barrier
 * definitions and, optionally, a barrier mode. The nested Params object keeps them and turns them
 * into the JSON that OptionFxDefinition writes under "doubleBarriersDefinition".
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionFxDoubleBarrierDefinition : OptionFx.IFxDoubleBarrierDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public OptionFxDoubleBarrierDefinition(Option.IDoubleBarrierInfoDefinition barrierUp, Option.IDoubleBarrierInfoDefinition barrierDown, OptionFx.BarrierMode barrierMode)
        {
            RequestParams.BarrierUp = barrierUp;
            RequestParams.BarrierDown = barrierDown;
            RequestParams.BarrierMode = barrierMode;
        }

        /// <summary>
        /// Without a mode, BarrierMode stays null and the barrierMode key is left out.
        /// </summary>
        public OptionFxDoubleBarrierDefinition(Option.IDoubleBarrierInfoDefinition barrierUp, Option.IDoubleBarrierInfoDefinition barrierDown)
        {
            RequestParams.BarrierUp = barrierUp;
            RequestParams.BarrierDown = barrierDown;
        }

        public OptionFx.IFxDoubleBarrierDefinitionParams Properties { get { return RequestParams; } }

        internal class Params : OptionFx.IFxDoubleBarrierDefinitionParams, IFinancialAssetType
        {
            public OptionFx.BarrierMode? BarrierMode { get; set; }
            public Option.IDoubleBarrierInfoDefinition BarrierUp { get; set; }
            public Option.IDoubleBarrierInfoDefinition BarrierDown { get; set; }

            public JToken Serialize()
            {
                // barrierUp and barrierDown are always present. Each is serialized through its
                // Properties, and a barrier that is null, or whose Properties lack
                // IFinancialAssetType, becomes a JSON null value.
                JObject j = new JObject
                {
                    { "barrierUp", (BarrierUp?.Properties as IFinancialAssetType)?.Serialize() },
                    { "barrierDown", (BarrierDown?.Properties as IFinancialAssetType)?.Serialize() }
                };

                // The mode is written as its enum member name, and only when set.
                if (BarrierMode != null)
                    j.Add("barrierMode", BarrierMode.ToString());

                return j;
            }
        }
    }
}
