/*
 * Builder holding a required level and an optional conversion ratio, which Params serializes into
 * a JSON object where level always appears and conversionRatio appears only once it is set.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionEtiCbbcDefinition : OptionEti.IEtiCbbcDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public OptionEtiCbbcDefinition(double level)
        {
            RequestParams.Level = level;
        }

        public OptionEti.IEtiCbbcDefinitionParams Properties => RequestParams;

        /// <summary>
        /// Returns the same builder. Calling it again overwrites the ratio, and this class offers
        /// no way to clear it back to null.
        /// </summary>
        public OptionEti.IEtiCbbcDefinition ConversionRatio(double ratio)
        {
            RequestParams.ConversionRatio = ratio;
            return this;
        }

        internal class Params : OptionEti.IEtiCbbcDefinitionParams, IFinancialAssetType
        {
            public double Level { get; set; }
            public double? ConversionRatio { get; set; }

            public JToken Serialize()
            {
                JObject body = new JObject
                {
                    { "level", Level },
                };
                if (ConversionRatio.HasValue)
                {
                    body.Add("conversionRatio", ConversionRatio);
                }

                return body;
            }
        }
    }
}
