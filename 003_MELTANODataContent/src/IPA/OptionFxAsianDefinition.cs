/*
 * Collects the optional settings of an FX Asian (averaging) option through chained setter calls
 * and turns them into a JSON object for a request. Each setter writes one field of the shared
 * Params instance and returns the same builder, so calls can come in any order and a repeated call
 * overwrites the earlier value. Properties exposes that same Params instance read-only, and
 * Params.Serialize emits only the fields that were set.
 */
using System;

namespace MELTANO.Data.Content.IPA
{
    using static OptionFx;

    internal class OptionFxAsianDefinition : IFxAsianDefinition
    {
        public IFxAsianDefinition AverageSoFar(double average)
        {
            RequestParams.AverageSoFar = average;
            return this;
        }

        public IFxAsianDefinition AverageType(Option.AvgType type)
        {
            RequestParams.AverageType = type;
            return this;
        }

        public IFxAsianDefinition FixingRicSource(string source)
        {
            RequestParams.FixingRicSource = source;
            return this;
        }

        /// <summary>
        /// The DateTime overloads store the value in the round-trip "O" format, which is ISO 8601
        /// with seven fractional second digits plus an offset or trailing Z when the Kind is Local
        /// or Utc. The string overloads store the caller's text unchecked.
        /// </summary>
        public IFxAsianDefinition FixingEndDate(DateTime date)
        {
            RequestParams.FixingEndDate = $"{date:O}";
            return this;
        }

        public IFxAsianDefinition FixingEndDate(string date)
        {
            RequestParams.FixingEndDate = date;
            return this;
        }

        public IFxAsianDefinition FixingFrequency(Option.FixingFrequency frequency)
        {
            RequestParams.FixingFrequency = frequency;
            return this;
        }

        public IFxAsianDefinition FixingStartDate(DateTime date)
        {
            RequestParams.FixingStartDate = $"{date:O}";
            return this;
        }

        public IFxAsianDefinition FixingStartDate(string date)
        {
            RequestParams.FixingStartDate = date;
            return this;
        }

        public IFxAsianDefinition IncludeHolidays(bool include)
        {
            RequestParams.IncludeHolidays = include;
            return this;
        }

        public IFxAsianDefinition IncludeWeekends(bool include)
        {
            RequestParams.IncludeWeekends = include;
            return this;
        }

        /// <summary>
        /// Returns the live Params object, not a copy, so values set after reading Properties still
        /// show through it.
        /// </summary>
        public IFxAsianDefinitionParams Properties => RequestParams;

        /// <summary>
        /// Created once with the builder and never replaced in this class, so every setter and
        /// Properties share one instance.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        internal class Params : IFxAsianDefinitionParams, IFinancialAssetType
        {
            public double? AverageSoFar { get; set; }

            public Option.AvgType? AverageType { get; set; }

            public string FixingRicSource { get; set; }

            public Option.FixingFrequency? FixingFrequency { get; set; }

            public string FixingStartDate { get; set; }

            public string FixingEndDate { get; set; }

            public bool? IncludeHolidays { get; set; }

            public bool? IncludeWeekends { get; set; }

            /// <summary>
            /// Builds a flat JSON object and leaves out every field that is still null, so with
            /// nothing set the result is an empty object. Enum values go out as their member names
            /// via ToString, and the two dates go out as the stored strings.
            /// </summary>
            public Newtonsoft.Json.Linq.JToken Serialize()
            {
                var jv = new Newtonsoft.Json.Linq.JObject();

                if (AverageSoFar != null)
                {
                    jv.Add("averageSoFar", AverageSoFar);
                }

                if (AverageType != null)
                {
                    jv.Add("averageType", AverageType.ToString());
                }

                if (FixingRicSource != null)
                {
                    jv.Add("fixingRicSource", FixingRicSource);
                }

                if (FixingFrequency != null)
                {
                    jv.Add("fixingFrequency", FixingFrequency.ToString());
                }

                if (FixingStartDate != null)
                {
                    jv.Add("fixingStartDate", FixingStartDate);
                }

                if (FixingEndDate != null)
                {
                    jv.Add("fixingEndDate", FixingEndDate);
                }

                if (IncludeHolidays != null)
                {
                    jv.Add("includeHolidays", IncludeHolidays);
                }

                if (IncludeWeekends != null)
                {
                    jv.Add("includeWeekEnds", IncludeWeekends);
                }

                return jv;
            }
        }
    }
}
