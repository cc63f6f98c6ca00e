/*
 * Builds the forward-start part of an FX option. The constructor fixes the tenor and strike
 * percent, and an optional setter adds a start date. The nested Params object exposes these and
 * serializes them for OptionFxDefinition's "forwardStartDefinition" key.
 */
using Newtonsoft.Json.Linq;
using System;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionFxForwardStartDefinition : OptionFx.IFxForwardStartDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public OptionFxForwardStartDefinition(string forwardStartTenor, double strikePercent)
        {
            RequestParams.ForwardStartTenor = forwardStartTenor;
            RequestParams.StrikePercent = strikePercent;
        }

        public OptionFx.IFxForwardStartDefinitionParams Properties { get { return RequestParams; } }

        public OptionFx.IFxForwardStartDefinition ForwardStartDate(DateTime date)
        {
            // The DateTime overload uses the round-trip "O" format; the string overload below
            // stores its text unchanged.
            RequestParams.ForwardStartDate = $"{date:O}";
            return this;
        }

        public OptionFx.IFxForwardStartDefinition ForwardStartDate(string date)
        {
            RequestParams.ForwardStartDate = date;
            return this;
        }

        internal class Params : OptionFx.IFxForwardStartDefinitionParams, IFinancialAssetType
        {
            public string ForwardStartDate { get; set; }
            public string ForwardStartTenor { get; set; }
            public double StrikePercent { get; set; }

            public JToken Serialize()
            {
                // forwardStartTenor and strikePercent are always written, and a null tenor would
                // be sent as a JSON null value.
                JObject j = new JObject
                {
                    {"forwardStartTenor", ForwardStartTenor },
                    {"strikePercent", StrikePercent }
                };

                // forwardStartDate appears only when one of the ForwardStartDate setters has been
                // called.
                if (ForwardStartDate != null)
                    j.Add("forwardStartDate", ForwardStartDate);

                return j;
            }
        }
    }
}
