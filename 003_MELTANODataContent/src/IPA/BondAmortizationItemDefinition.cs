/*
 * Builds one amortization entry of a bond schedule as a fluent builder. The constructor fixes the
 * amount, each setter writes into a private Params object and returns the same instance so calls
 * chain, and Serialize turns Params into a JSON object. DateTime overloads store the round-trip
 * "O" text, while string overloads store the text unchanged with no check. Only amount is always
 * emitted; every other key appears only after its setter has run.
 */
namespace MELTANO.Data.Content.IPA
{
    using System;

    using Newtonsoft.Json.Linq;

    internal class BondAmortizationItemDefinition : Bond.IAmortizationItemDefinition
    {
        public BondAmortizationItemDefinition(double amount)
        {
            // The property initializer below runs before this constructor body, so RequestParams
            // already exists when the amount is stored.
            RequestParams.Amount = amount;
        }

        private Params RequestParams { get; set; } = new Params();

        public Bond.IAmortizationItemDefinition AmortizationFrequency(Bond.AmortizationFreq frequency)
        {
            RequestParams.AmortizationFrequency = frequency;
            return this;
        }

        public Bond.IAmortizationItemDefinition AmortizationType(Bond.AmortizationType type)
        {
            RequestParams.AmortizationType = type;
            return this;
        }

        public Bond.IAmortizationItemDefinition EndDate(DateTime date)
        {
            // The "O" round-trip format gives ISO 8601 text with seven fractional-second digits; a
            // Utc value ends in Z, a Local value carries its offset, and an Unspecified value
            // carries no zone at all.
            RequestParams.EndDate = string.Format("{0:O}", date);
            return this;
        }

        public Bond.IAmortizationItemDefinition EndDate(string date)
        {
            RequestParams.EndDate = date;
            return this;
        }

        public Bond.IAmortizationItemDefinition RemainingNotional(double amount)
        {
            RequestParams.RemainingNotional = amount;
            return this;
        }

        public Bond.IAmortizationItemDefinition StartDate(DateTime date)
        {
            RequestParams.StartDate = string.Format("{0:O}", date);
            return this;
        }

        public Bond.IAmortizationItemDefinition StartDate(string date)
        {
            RequestParams.StartDate = date;
            return this;
        }

        public JToken Serialize() => RequestParams.Serialize();

        internal class Params : Bond.IAmortizationItemRequestParams, IFinancialAssetType
        {
            public Bond.AmortizationFreq? AmortizationFrequency
            {
                get; set;
            }

            public Bond.AmortizationType? AmortizationType
            {
                get; set;
            }

            public double Amount
            {
                get; set;
            }

            public string StartDate
            {
                get; set;
            }

            public string EndDate
            {
                get; set;
            }

            public double? RemainingNotional
            {
                get; set;
            }

            /// <summary>
            /// Builds the JSON for one item: amount is written even when it is zero, enum values
            /// are written as their member names through ToString, and null properties are left out
            /// rather than sent as JSON null.
            /// </summary>
            public JToken Serialize()
            {
                var json = new JObject
                {
                    { "amount", Amount },
                };

                if (AmortizationFrequency != null)
                {
                    json.Add("amortizationFrequency", AmortizationFrequency.ToString());
                }

                if (AmortizationType != null)
                {
                    json.Add("amortizationType", AmortizationType.ToString());
                }

                if (StartDate != null)
                {
                    json.Add("startDate", StartDate);
                }

                if (EndDate != null)
                {
                    json.Add("endDate", EndDate);
                }

                if (RemainingNotional != null)
                {
                    json.Add("remainingNotional", RemainingNotional);
                }

                return json;
            }
        }
    }
}
