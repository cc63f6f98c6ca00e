/*
 * Fluent builder that records averaging and fixing settings in a private Params object and exposes
 * that object through Properties, where OptionEtiDefinition reads it and later calls
 * Params.Serialize to turn it into JSON. Each setter overwrites one field and returns the same
 * builder, so calls can be chained in any order and a later call replaces an earlier one. Only
 * fields that were set reach the JSON, so an untouched builder serializes to an empty object.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionEtiAsianDefinition : OptionEti.IEtiAsianDefinition
    {
        /// <summary>
        /// Created once per builder. Properties returns this same instance rather than a copy, so
        /// setter calls made after the builder was handed to OptionEtiDefinition still show up when
        /// the request is serialized.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        public OptionEti.IEtiAsianDefinition AverageSoFar(double average)
        {
            RequestParams.AverageSoFar = average;
            return this;
        }

        public OptionEti.IEtiAsianDefinition AverageType(Option.AvgType type)
        {
            RequestParams.AverageType = type;
            return this;
        }

        public OptionEti.IEtiAsianDefinition FixingCalendar(string calendar)
        {
            RequestParams.FixingCalendar = calendar;
            return this;
        }

        public OptionEti.IEtiAsianDefinition FixingEndDate(System.DateTime date)
        {
            // The "O" format writes an ISO 8601 round-trip string with fractional seconds and,
            // depending on the DateTime's Kind, an offset or "Z". The string overload below stores
            // its argument unchanged, with no check.
            RequestParams.FixingEndDate = $"{date:O}";
            return this;
        }

        public OptionEti.IEtiAsianDefinition FixingEndDate(string date)
        {
            RequestParams.FixingEndDate = date;
            return this;
        }

        public OptionEti.IEtiAsianDefinition FixingFrequency(Option.FixingFrequency frequency)
        {
            RequestParams.FixingFrequency = frequency;
            return this;
        }

        public OptionEti.IEtiAsianDefinition FixingStartDate(System.DateTime date)
        {
            RequestParams.FixingStartDate = $"{date:O}";
            return this;
        }

        public OptionEti.IEtiAsianDefinition FixingStartDate(string date)
        {
            RequestParams.FixingStartDate = date;
            return this;
        }

        public OptionEti.IEtiAsianDefinition IncludeHolidays(bool include)
        {
            RequestParams.IncludeHolidays = include;
            return this;
        }

        public OptionEti.IEtiAsianDefinition IncludeWeekends(bool include)
        {
            RequestParams.IncludeWeekends = include;
            return this;
        }

        public OptionEti.IEtiAsianDefinitionParams Properties => RequestParams;

        internal class Params : OptionEti.IEtiAsianDefinitionParams, IFinancialAssetType
        {
            /// <summary>
            /// Nullable and reference-typed fields double as "not set" markers, and Serialize skips
            /// any that are null.
            /// </summary>
            public double? AverageSoFar { get; set; }
            public Option.AvgType? AverageType { get; set; }
            public string FixingCalendar { get; set; }
            public Option.FixingFrequency? FixingFrequency { get; set; }
            public string FixingStartDate { get; set; }
            public string FixingEndDate { get; set; }
            public bool? IncludeHolidays { get; set; }
            public bool? IncludeWeekends { get; set; }

            public JToken Serialize()
            {
                JObject body = new JObject();
                if (AverageSoFar.HasValue)
                {
                    body.Add("averageSoFar", AverageSoFar);
                }

                if (AverageType.HasValue)
                {
                    // Enums are sent by member name, not by numeric value.
                    body.Add("averageType", AverageType.ToString());
                }

                if (FixingCalendar is not null)
                {
                    body.Add("fixingCalendar", FixingCalendar);
                }

                if (FixingFrequency.HasValue)
                {
                    body.Add("fixingFrequency", FixingFrequency.ToString());
                }

                if (FixingStartDate is not null)
                {
                    body.Add("fixingStartDate", FixingStartDate);
                }

                if (FixingEndDate is not null)
                {
                    body.Add("fixingEndDate", FixingEndDate);
                }

                if (IncludeHolidays.HasValue)
                {
                    body.Add("includeHolidays", IncludeHolidays);
                }

                if (IncludeWeekends.HasValue)
                {
                    // The JSON key is spelled "includeWeekEnds", which differs from the property
                    // name.
                    body.Add("includeWeekEnds", IncludeWeekends);
                }

                return body;
            }
        }
    }
}
