/*
 * Holds up to three quotes (bid, ask, mid) for one market input, the kind of value
 * IFxPricingDefinition takes for its spot, volatility, risk reversal, butterfly, forward point and
 * deposit rate objects. Chained setters fill a shared Params instance, and Serialize writes only
 * the quotes that were set.
 */
namespace MELTANO.Data.Content.IPA
{
    internal class OptionFxBidAskMid : OptionFx.IBidAskMid
    {
        public OptionFx.IBidAskMid Ask(double value)
        {
            RequestParams.Ask = value;
            return this;
        }

        public OptionFx.IBidAskMid Bid(double value)
        {
            RequestParams.Bid = value;
            return this;
        }

        public OptionFx.IBidAskMid Mid(double value)
        {
            RequestParams.Mid = value;
            return this;
        }

        public OptionFx.IBidAskMidParams Properties => RequestParams;

        private Params RequestParams { get; set; } = new Params();

        internal class Params : OptionFx.IBidAskMidParams, IFinancialAssetType
        {
            public double? Bid { get; set; }

            public double? Ask { get; set; }

            public double? Mid { get; set; }

            /// <summary>
            /// With no quote set this returns an empty JSON object; with only Mid set to 1.1 it
            /// returns a single mid key.
            /// </summary>
            public Newtonsoft.Json.Linq.JToken Serialize()
            {
                var jv = new Newtonsoft.Json.Linq.JObject();

                if (Bid != null)
                {
                    jv.Add("bid", Bid);
                }

                if (Ask != null)
                {
                    jv.Add("ask", Ask);
                }

                if (Mid != null)
                {
                    jv.Add("mid", Mid);
                }

                return jv;
            }
        }
    }
}
