/*
 * Builds the settings of an FX barrier option: the constructor fixes the barrier level, and
 * chained setters fill the optional mode, direction, knock type, window dates and rebate. Each
 * setter writes the shared Params instance and returns the builder, so a later call to the same
 * setter replaces the earlier value. Params.Serialize then writes the level plus whichever
 * optional fields were set into a JSON object.
 */
using System;

namespace MELTANO.Data.Content.IPA
{
    using static OptionFx;

    internal class OptionFxBarrierDefinition : IFxBarrierDefinition
    {
        /// <summary>
        /// Level is the only value the builder requires. It is a plain double, so a level of zero
        /// is kept and serialized like any other.
        /// </summary>
        public OptionFxBarrierDefinition(double level)
        {
            RequestParams.Level = level;
        }

        public IFxBarrierDefinitionParams Properties => RequestParams;

        public IFxBarrierDefinition BarrierMode(BarrierMode mode)
        {
            RequestParams.BarrierMode = mode;
            return this;
        }

        public IFxBarrierDefinition InOrOut(Option.InOrOut inOrOut)
        {
            RequestParams.InOrOut = inOrOut;
            return this;
        }

        public IFxBarrierDefinition RebateAmount(double amount)
        {
            RequestParams.RebateAmount = amount;
            return this;
        }

        public IFxBarrierDefinition UpOrDown(Option.UpOrDown upOrDown)
        {
            RequestParams.UpOrDown = upOrDown;
            return this;
        }

        /// <summary>
        /// The DateTime value is written in round-trip "O" format, while the string overload below
        /// stores the caller's text unchanged.
        /// </summary>
        public IFxBarrierDefinition WindowEndDate(DateTime date)
        {
            RequestParams.WindowEndDate = $"{date:O}";
            return this;
        }

        public IFxBarrierDefinition WindowEndDate(string date)
        {
            RequestParams.WindowEndDate = date;
            return this;
        }

        public IFxBarrierDefinition WindowStartDate(DateTime date)
        {
            RequestParams.WindowStartDate = $"{date:O}";
            return this;
        }

        public IFxBarrierDefinition WindowStartDate(string date)
        {
            RequestParams.WindowStartDate = date;
            return this;
        }

        private Params RequestParams { get; set; } = new Params();

        internal class Params : IFxBarrierDefinitionParams, IFinancialAssetType
        {
            public double Level { get; set; }

            public BarrierMode? BarrierMode { get; set; }

            public Option.UpOrDown? UpOrDown { get; set; }

            public Option.InOrOut? InOrOut { get; set; }

            public string WindowStartDate { get; set; }

            public string WindowEndDate { get; set; }

            public double? RebateAmount { get; set; }

            /// <summary>
            /// The object initializer puts "level" first and unconditionally; each optional field
            /// follows only when non-null, with enums written as member names. For example, level
            /// 1.2 with only UpOrDown set serializes to two keys, level and upOrDown.
            /// </summary>
            public Newtonsoft.Json.Linq.JToken Serialize()
            {
                var jv = new Newtonsoft.Json.Linq.JObject
                {
                    { "level", Level }
                };

                if (BarrierMode != null)
                {
                    jv.Add("barrierMode", BarrierMode.ToString());
                }

                if (UpOrDown != null)
                {
                    jv.Add("upOrDown", UpOrDown.ToString());
                }

                if (InOrOut != null)
                {
                    jv.Add("inOrOut", InOrOut.ToString());
                }

                if (WindowStartDate != null)
                {
                    jv.Add("windowStartDate", WindowStartDate);
                }

                if (WindowEndDate != null)
                {
                    jv.Add("windowEndDate", WindowEndDate);
                }

                if (RebateAmount != null)
                {
                    jv.Add("rebateAmount", RebateAmount);
                }

                return jv;
            }
        }
    }
}
