/*
 * Builder for a single-barrier definition: the constructor fixes the required barrier style and
 * level, and chained setters add the optional direction and knock-in/out flag. Params.Serialize
 * writes style and level every time and adds the rest only when set.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionEtiBarrierDefinition : OptionEti.IEtiBarrierDefintion
    {
        private Params RequestParams { get; set; } = new Params();

        public OptionEtiBarrierDefinition(OptionEti.BarrierStyle style, double level)
        {
            RequestParams.BarrierStyle = style;
            RequestParams.Level = level;
        }

        /// <summary>
        /// Returns this builder, so a repeated call replaces the earlier value.
        /// </summary>
        public OptionEti.IEtiBarrierDefintion InOrOut(Option.InOrOut inOrOut)
        {
            RequestParams.InOrOut = inOrOut;
            return this;
        }

        public OptionEti.IEtiBarrierDefintion UpOrDown(Option.UpOrDown upOrDown)
        {
            RequestParams.UpOrDown = upOrDown;
            return this;
        }

        public OptionEti.IEtiBarrierDefinitionParams Properties => RequestParams;

        internal class Params : OptionEti.IEtiBarrierDefinitionParams, IFinancialAssetType
        {
            public Option.UpOrDown? UpOrDown { get; set; }
            public double Level { get; set; }
            public Option.InOrOut? InOrOut { get; set; }
            public OptionEti.BarrierStyle BarrierStyle { get; set; }

            public JToken Serialize()
            {
                // Level is a plain double, so it is written even when it is zero; the style enum
                // goes out by its member name.
                JObject body = new JObject
                {
                    { "barrierStyle", BarrierStyle.ToString() },
                    { "level", Level },
                };
                if (UpOrDown.HasValue)
                {
                    body.Add("upOrDown", UpOrDown.ToString());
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
