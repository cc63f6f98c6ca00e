/*
 * Describes bond requests for the quantitative-analytics financial-contracts service.
 * BondDefinition is a fluent builder whose setters all write into one Params instance. Params
 * turns that state into a JSON "universe" with one bond entry per instrument code, all entries
 * sharing the remaining settings, and can also post that body itself. Every GetData and
 * GetDataAsync overload funnels into the one GetDataAsync that takes a session and a callback,
 * which caches the service's API parameters and hands Params to
 * DataSetResponse.ProcessResponseAsync. The synchronous overloads block on that same asynchronous
 * path.
 */
namespace MELTANO.Data.Content.IPA
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MELTANO.Data.Content.Data;
    using MELTANO.Data.Core;
    using MELTANO.Data.Delivery.Request;

    using Newtonsoft.Json.Linq;

    internal class BondDefinition : IBondDefinition, IFinancialAssetType
    {
        /// <summary>
        /// Null until the first GetDataAsync call; after that it is reused for every later request
        /// from this definition, even one made with a different session.
        /// </summary>
        private JToken _dataConfig;

        /// <summary>
        /// Calling with no codes yields an empty array, which Serialize turns into a single bond
        /// entry built only from the other settings.
        /// </summary>
        public BondDefinition(params string[] instrumentCodes)
        {
            RequestParams = new Params(instrumentCodes);
        }

        /// <summary>
        /// Holds all request state. The builder and its Properties getter expose this same
        /// instance, so anything set through either is seen by the next Serialize or request.
        /// </summary>
        internal class Params : IDataAccessor, IBondDefinitionParams, IFinancialAssetType
        {
            /// <summary>
            /// Not readonly because Serialize replaces an empty array with a one-element array.
            /// </summary>
            private string[] instrumentCodes;
            public Params(string[] instruments)
            {
                instrumentCodes = instruments;
            }

            public string[] Fields
            {
                get; set;
            }

            public FinancialContracts.Output[] Outputs
            {
                get; set;
            }

            public string InstrumentTag
            {
                get; set;
            }

            public string InstrumentCode
            {
                get; set;
            }

            public Bond.IPricingRequestParams PricingDefinition
            {
                get; set;
            }

            public Bond.Direction? Direction
            {
                get; set;
            }

            public double? NotionalAmount
            {
                get; set;
            }

            public double? FixedRatePercent
            {
                get; set;
            }

            public string IssueDate
            {
                get; set;
            }

            public string EndDate
            {
                get; set;
            }

            public string NotionalCcy
            {
                get; set;
            }

            public int? IndexFixingLag
            {
                get; set;
            }

            public Bond.CompoundingMethod? IndexCompoundingMethod
            {
                get; set;
            }

            public string IndexFixingRic
            {
                get; set;
            }

            public Bond.IndexFrequency? IndexResetFrequency
            {
                get; set;
            }

            public Bond.InterestType? InterestType
            {
                get; set;
            }

            public bool? IsPerpetual
            {
                get; set;
            }

            public double? SpreadBp
            {
                get; set;
            }

            public Bond.StubRules? StubRule
            {
                get; set;
            }

            public string Template
            {
                get; set;
            }

            public string FirstAccrualDate
            {
                get; set;
            }

            public string FirstRegularPaymentDate
            {
                get; set;
            }

            public string LastRegularPaymentDate
            {
                get; set;
            }

            public int? InterestPaymentDelay
            {
                get; set;
            }

            public Bond.IndexFrequency? InterestPaymentFrequency
            {
                get; set;
            }

            public Bond.DayCountMethods? InterestCalculationMethod
            {
                get; set;
            }

            public Bond.Adjustment? AdjustInterestToPaymentDate
            {
                get; set;
            }

            public Bond.DayCountMethods? AccruedCalculationMethod
            {
                get; set;
            }

            public Bond.BusinessDayMethods? PaymentBusinessDayConvention
            {
                get; set;
            }

            public string PaymentBusinessDays
            {
                get; set;
            }

            public Bond.DateRolling? PaymentRollConvention
            {
                get; set;
            }

            public Bond.IAmortizationItemDefinition[] AmortizationSchedule
            {
                get; set;
            }

            /// <summary>
            /// Passed unchanged to the endpoint definition in GetDataAsync and not read anywhere
            /// else in this class.
            /// </summary>
            public object Closure
            {
                get; set;
            }

            /// <summary>
            /// Used as a base template for every bond entry; Serialize merges the generated entry
            /// into a fresh copy of it.
            /// </summary>
            public JObject ExtendedParams
            {
                get; set;
            }

            private IEndpointDefinition EndpointDefinition { get; set; }

            #region API REQUEST
            /// <summary>
            /// Posts the request directly, without DataSetResponse. It resolves the URL from the
            /// session config, builds a POST with a body of universe plus optional fields and
            /// outputs, and replaces EndpointDefinition on every call.
            /// </summary>
            public System.Threading.Tasks.Task<IEndpointResponse> GetDataAsync(ISession session, System.Threading.CancellationToken cancellationToken = default)
            {
                var url = session.ConfigDb.ApiUrl("data.quantitative-analytics-financial-contracts", "financial-contracts.sync");

                EndpointDefinition = EndpointRequest.
                    Definition(url).
                    Method(EndpointRequest.Method.POST);

                // The universe is the array from Serialize, so several instrument codes produce
                // one request that carries several bonds.
                var bodyParameters = new JObject
                {
                    { "universe", Serialize() }
                };

                if (Fields != null)
                {
                    bodyParameters.Add("fields", new JArray(Fields));
                }

                if (Outputs != null)
                {
                    // Outputs are sent as their enum member names.
                    bodyParameters.Add("outputs", new JArray(Outputs.Select(o => o.ToString())));
                }

                EndpointDefinition.BodyParameters(bodyParameters, false);
                EndpointDefinition.Closure(Closure);

                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }
            #endregion

            /// <summary>
            /// Produces a JSON array holding one bond object per instrument code. Each object has
            /// instrumentType, the instrumentDefinition, the pricing parameters when present, and
            /// any extended parameters.
            /// </summary>
            public JToken Serialize()
            {
                JArray universe = new JArray();
                // An empty code list is rewritten as one empty string so the loop still runs once.
                // This changes the field, so later calls see the one-element array.
                if (instrumentCodes.Length == 0)
                {
                    Array.Resize(ref instrumentCodes, 1);
                    instrumentCodes[0] = "";
                }
                foreach (string instrumentCode in instrumentCodes) 
                {
                    // A non-empty code overwrites the shared InstrumentCode property before the
                    // definition is built. With codes "A" and "B", the entries get A and then B,
                    // and InstrumentCode stays "B" afterwards. An empty code leaves whatever value
                    // InstrumentCode() set, so that value is used only when no non-empty code
                    // precedes it.
                    if (instrumentCode.Length > 0)
                    {
                        InstrumentCode = instrumentCode;
                    }
                    var bond = new JObject
                    {
                        { "instrumentType", "Bond" },
                        { "instrumentDefinition", InstrumentDefinition() }
                    };

                    // Pricing parameters are emitted only when the stored pricing object
                    // implements IFinancialAssetType; otherwise the key is omitted without any
                    // error.
                    var assetPricingParams = PricingDefinition as IFinancialAssetType;
                    if (assetPricingParams != null)
                    {
                        bond.Add("pricingParameters", assetPricingParams.Serialize());
                    }

                    if (ExtendedParams != null)
                    {
                        // The deep clone keeps the caller's ExtendedParams unchanged by Merge, so
                        // every bond starts from the same untouched template.
                        if ((JObject)ExtendedParams.DeepClone() is JObject TempExtendedParams)
                        {
                            // With Json.NET's default merge settings, scalar values from the
                            // generated bond replace matching template keys, nested objects such
                            // as instrumentDefinition combine key by key, and arrays are
                            // concatenated.
                            TempExtendedParams.Merge(bond);
                            bond = TempExtendedParams;
                        }
                    }

                    universe.Add(bond);
                }

                return universe;
            }

            /// <summary>
            /// Create json with the definition of bond.
            /// </summary>
            /// <returns><see cref="JToken"/></returns>
            internal JToken InstrumentDefinition()
            {
                // Keys are added in alphabetical order, and only for properties that are set.
                JObject instrument = new JObject();

                AddIfExists(AccruedCalculationMethod, () => instrument.Add("accruedCalculationMethod", AccruedCalculationMethod.ToString()));
                AddIfExists(AdjustInterestToPaymentDate, () => instrument.Add("adjustInterestToPaymentDate", AdjustInterestToPaymentDate.ToString()));
                // Each amortization item serializes itself, so its own rules about which keys are
                // omitted apply inside the array.
                AddIfExists(AmortizationSchedule, () => instrument.Add("amortizationSchedule", new JArray(AmortizationSchedule.Select(item => item.Serialize()))));
                AddIfExists(Direction, () => instrument.Add("direction", Direction.ToString()));
                AddIfExists(EndDate, () => instrument.Add("endDate", EndDate));
                AddIfExists(FirstAccrualDate, () => instrument.Add("firstAccrualDate", FirstAccrualDate));
                AddIfExists(FirstRegularPaymentDate, () => instrument.Add("firstRegularPaymentDate", FirstRegularPaymentDate));
                AddIfExists(FixedRatePercent, () => instrument.Add("fixedRatePercent", FixedRatePercent));
                AddIfExists(IndexCompoundingMethod, () => instrument.Add("indexCompoundingMethod", IndexCompoundingMethod.ToString()));
                AddIfExists(IndexFixingLag, () => instrument.Add("indexFixingLag", IndexFixingLag));
                AddIfExists(IndexFixingRic, () => instrument.Add("indexFixingRic", IndexFixingRic));
                AddIfExists(IndexResetFrequency, () => instrument.Add("indexResetFrequency", IndexResetFrequency.ToString()));
                AddIfExists(InstrumentCode, () => instrument.Add("instrumentCode", InstrumentCode));
                AddIfExists(InstrumentTag, () => instrument.Add("instrumentTag", InstrumentTag));
                AddIfExists(InterestCalculationMethod, () => instrument.Add("interestCalculationMethod", InterestCalculationMethod.ToString()));
                AddIfExists(InterestPaymentDelay, () => instrument.Add("interestPaymentDelay", InterestPaymentDelay));
                AddIfExists(InterestPaymentFrequency, () => instrument.Add("interestPaymentFrequency", InterestPaymentFrequency.ToString()));
                AddIfExists(InterestType, () => instrument.Add("interestType", InterestType.ToString()));
                AddIfExists(IsPerpetual, () => instrument.Add("isPerpetual", IsPerpetual));
                AddIfExists(IssueDate, () => instrument.Add("issueDate", IssueDate));
                AddIfExists(LastRegularPaymentDate, () => instrument.Add("lastRegularPaymentDate", LastRegularPaymentDate));
                AddIfExists(NotionalAmount, () => instrument.Add("notionalAmount", NotionalAmount));
                AddIfExists(NotionalCcy, () => instrument.Add("notionalCcy", NotionalCcy));
                AddIfExists(PaymentBusinessDayConvention, () => instrument.Add("paymentBusinessDayConvention", PaymentBusinessDayConvention.ToString()));
                AddIfExists(PaymentBusinessDays, () => instrument.Add("paymentBusinessDays", PaymentBusinessDays));
                AddIfExists(PaymentRollConvention, () => instrument.Add("paymentRollConvention", PaymentRollConvention.ToString()));
                AddIfExists(SpreadBp, () => instrument.Add("spreadBp", SpreadBp));
                AddIfExists(StubRule, () => instrument.Add("stubRule", StubRule.ToString()));
                AddIfExists(Template, () => instrument.Add("template", Template));

                return instrument;
            }

            /// <summary>
            /// The value arrives boxed, and a nullable without a value boxes to null, so unset
            /// enums and numbers are skipped. Wrapping the Add in an action keeps ToString and
            /// Select from running on a null property.
            /// </summary>
            private static void AddIfExists(object field, Action addToInstrument)
            {
                if (field != null)
                {
                    addToInstrument();
                }
            }
        }

        /// <summary>
        /// Created in the constructor and never replaced, so every setter mutates the same object.
        /// </summary>
        private Params RequestParams { get; }

        /// <summary>
        /// Returns the live Params object rather than a copy.
        /// </summary>
        public IBondDefinitionParams Properties
        {
            get
            {
                return RequestParams;
            }
        }

        public IBondDefinition AccruedCalculationMethod(Bond.DayCountMethods value)
        {
            RequestParams.AccruedCalculationMethod = value;
            return this;
        }

        public IBondDefinition AdjustInterestToPaymentDate(Bond.Adjustment value)
        {
            RequestParams.AdjustInterestToPaymentDate = value;
            return this;
        }

        /// <summary>
        /// Keeps the caller's array itself, so later changes to its elements appear in the
        /// serialized schedule; the enumerable overload below takes a snapshot with ToArray.
        /// </summary>
        public IBondDefinition AmortizationSchedule(params Bond.IAmortizationItemDefinition[] items)
        {
            RequestParams.AmortizationSchedule = items;
            return this;
        }

        public IBondDefinition AmortizationSchedule(IEnumerable<Bond.IAmortizationItemDefinition> items)
        {
            RequestParams.AmortizationSchedule = items.ToArray();
            return this;
        }

        public IBondDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IBondDefinition Direction(Bond.Direction direction)
        {
            RequestParams.Direction = direction;
            return this;
        }

        public IBondDefinition EndDate(DateTime date)
        {
            // Stored as round-trip "O" text; the string overload below stores the text as given,
            // without parsing or validation.
            RequestParams.EndDate = string.Format("{0:O}", date);
            return this;
        }

        public IBondDefinition EndDate(string date)
        {
            RequestParams.EndDate = date;
            return this;
        }

        public IBondDefinition FirstAccrualDate(string date)
        {
            RequestParams.FirstAccrualDate = date;
            return this;
        }

        /// <summary>
        /// DateTime counterpart of FirstAccrualDate(string); both write the same property, so the
        /// last call wins.
        /// </summary>
        public IBondDefinition FirstAccrualeDate(DateTime date)
        {
            RequestParams.FirstAccrualDate = string.Format("{0:O}", date);
            return this;
        }

        public IBondDefinition FirstRegularPaymentDate(DateTime date)
        {
            RequestParams.FirstRegularPaymentDate = string.Format("{0:O}", date);
            return this;
        }

        public IBondDefinition FirstRegularPaymentDate(string date)
        {
            RequestParams.FirstRegularPaymentDate = date;
            return this;
        }

        public IBondDefinition FixedRatePercent(double percent)
        {
            RequestParams.FixedRatePercent = percent;
            return this;
        }

        public IBondDefinition IndexCompoundingMethod(Bond.CompoundingMethod method)
        {
            RequestParams.IndexCompoundingMethod = method;
            return this;
        }

        public IBondDefinition IndexFixingLag(int lag)
        {
            RequestParams.IndexFixingLag = lag;
            return this;
        }

        public IBondDefinition IndexFixingRic(string ric)
        {
            RequestParams.IndexFixingRic = ric;
            return this;
        }

        public IBondDefinition IndexResetFrequency(Bond.IndexFrequency frequency)
        {
            RequestParams.IndexResetFrequency = frequency;
            return this;
        }

        public IBondDefinition InstrumentCode(string code)
        {
            // Any non-empty code passed to the constructor overrides this value when Serialize
            // runs.
            RequestParams.InstrumentCode = code;
            return this;
        }

        public IBondDefinition InstrumentTag(string tag)
        {
            RequestParams.InstrumentTag = tag;
            return this;
        }

        public IBondDefinition InterestCalculationMethod(Bond.DayCountMethods value)
        {
            RequestParams.InterestCalculationMethod = value;
            return this;
        }

        public IBondDefinition InterestPaymentDelay(int delay)
        {
            RequestParams.InterestPaymentDelay = delay;
            return this;
        }

        public IBondDefinition InterestPaymentFrequency(Bond.IndexFrequency frequency)
        {
            RequestParams.InterestPaymentFrequency = frequency;
            return this;
        }

        public IBondDefinition InterestType(Bond.InterestType type)
        {
            RequestParams.InterestType = type;
            return this;
        }

        public IBondDefinition IsPerpetual(bool value)
        {
            RequestParams.IsPerpetual = value;
            return this;
        }

        public IBondDefinition IssueDate(DateTime date)
        {
            RequestParams.IssueDate = string.Format("{0:O}", date);
            return this;
        }

        public IBondDefinition IssueDate(string date)
        {
            RequestParams.IssueDate = date;
            return this;
        }

        public IBondDefinition LastRegularPaymentDate(DateTime date)
        {
            RequestParams.LastRegularPaymentDate = string.Format("{0:O}", date);
            return this;
        }

        public IBondDefinition LastRegularPaymentDate(string date)
        {
            RequestParams.LastRegularPaymentDate = date;
            return this;
        }

        public IBondDefinition NotionalAmount(double amount)
        {
            RequestParams.NotionalAmount = amount;
            return this;
        }

        public IBondDefinition NotionalCcy(string value)
        {
            RequestParams.NotionalCcy = value;
            return this;
        }

        public IBondDefinition PaymentBusinessDayConvention(Bond.BusinessDayMethods value)
        {
            RequestParams.PaymentBusinessDayConvention = value;
            return this;
        }

        public IBondDefinition PaymentBusinessDays(string codes)
        {
            RequestParams.PaymentBusinessDays = codes;
            return this;
        }

        public IBondDefinition PaymentRollConvention(Bond.DateRolling value)
        {
            RequestParams.PaymentRollConvention = value;
            return this;
        }

        public JToken Serialize()
        {
            return RequestParams.Serialize();
        }

        public IBondDefinition SpreadBp(double spread)
        {
            RequestParams.SpreadBp = spread;
            return this;
        }

        public IBondDefinition StubRule(Bond.StubRules rules)
        {
            RequestParams.StubRule = rules;
            return this;
        }

        public IBondDefinition Template(string template)
        {
            RequestParams.Template = template;
            return this;
        }

        public IBondDefinition Fields(params string[] fields)
        {
            RequestParams.Fields = fields;
            return this;
        }

        public IBondDefinition Fields(IEnumerable<string> fields)
        {
            RequestParams.Fields = fields.ToArray();
            return this;
        }

        public IBondDefinition Outputs(params FinancialContracts.Output[] outputs)
        {
            RequestParams.Outputs = outputs;
            return this;
        }

        public IBondDefinition Outputs(IEnumerable<FinancialContracts.Output> outputs)
        {
            RequestParams.Outputs = outputs.ToArray();
            return this;
        }

        public IBondDefinition PricingParams(Bond.IPricingDefinition pricing)
        {
            // Only the pricing definition's Properties are kept, and they are serialized only if
            // they implement IFinancialAssetType.
            RequestParams.PricingDefinition = pricing.Properties;
            return this;
        }

        public IBondDefinition ExtendedParams(JObject extendedParams)
        {
            // Stored by reference and cloned per bond at serialization, so later edits to this
            // object still affect the next request.
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        public IDataSetResponse GetData(System.Threading.CancellationToken cancellationToken = default)
        {
            // Uses the default session and blocks on the task; GetAwaiter().GetResult() rethrows
            // the original exception rather than an AggregateException.
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, System.Threading.CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, System.Threading.CancellationToken cancellationToken = default)
        {
            // Same as the callback-taking async overload, but waits for the result on the calling
            // thread.
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, System.Threading.CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public System.Threading.Tasks.Task<IDataSetResponse> GetDataAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        public System.Threading.Tasks.Task<IDataSetResponse> GetDataAsync(ISession session, System.Threading.CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public System.Threading.Tasks.Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, System.Threading.CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        /// <summary>
        /// Every other GetData and GetDataAsync overload ends here. Overloads without a session
        /// pass Session.DefaultSession, so a missing default session also fails with the exception
        /// below.
        /// </summary>
        public System.Threading.Tasks.Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, System.Threading.CancellationToken cancellationToken = default)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), $"{nameof(GetDataAsync)} invalid parameter.");
            }

            // Retrieve parameters only once per definition request
            if (_dataConfig == null)
            {
                // Read only when nothing is cached yet, so a later call with a different session
                // reuses the configuration from the first session.
                _dataConfig = session.ConfigDb.ApiParam("data.quantitative-analytics-financial-contracts.data");
            }

            // Passes the Params object, not the builder, so the callback receives it as
            // IBondDefinitionParams together with the response and the session.
            return DataSetResponse.ProcessResponseAsync(session, RequestParams, cb, _dataConfig, cancellationToken);
        }
    }
}
