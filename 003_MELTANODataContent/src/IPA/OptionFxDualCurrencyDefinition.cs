/*
 * Builds the dual-currency part of an FX option from a deposit start date and a margin percent.
 * OptionFxDefinition creates it inline and keeps only Properties, which it later serializes under
 * "dualCurrencyDefinition".
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionFxDualCurrencyDefinition : OptionFx.IFxDualCurrencyDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public OptionFxDualCurrencyDefinition(string depositeStartDate, double marginPct = 0)
        {
            RequestParams.DepositStartDate = depositeStartDate;
            RequestParams.MarginPercent = marginPct;
        }

        public OptionFx.IFxDualCurrencyDefinitionParams Properties { get { return RequestParams; } }

        internal class Params : OptionFx.IFxDualCurrencyDefinitionParams, IFinancialAssetType
        {
            public string DepositStartDate { get; set; }
            public double MarginPercent { get; set; }

            public JToken Serialize()
            {
                // Both keys are always written. The date is sent as given, and an unset margin is
                // sent as 0.
                return new JObject { {"depositStartDate", DepositStartDate }, {"marginPercent", MarginPercent } };
            }
        }
    }
}
