/*
 * Builds and sends a financial-contracts pricing request for one or more options on an ETI
 * underlying. The outer class is a fluent builder whose setters all write into one Params object;
 * sub-builders such as Asian, barrier, double barrier, binary, CBBC and pricing are attached by
 * storing their Properties objects, which Params serializes later. Params.Serialize produces one
 * JSON instrument entry per instrument code, and Params.GetDataAsync wraps that array as the
 * "universe" of a POST body with optional fields and outputs. The outer GetData/GetDataAsync
 * overloads hand Params to DataSetResponse.ProcessResponseAsync together with a configuration
 * entry that is read from the session on first use and then cached.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionEtiDefinition : IOptionEtiDefinition, IFinancialAssetType
    {
        /// <summary>
        /// Holds every request setting and is the object handed on as the data accessor. Its
        /// nullable and reference fields mean "not set" when null and are then left out of the
        /// JSON.
        /// </summary>
        internal class Params : IDataAccessor, IOptionEtiDefinitionParams, IFinancialAssetType
        {
            /// <summary>
            /// Instrument codes from the constructor. Serialize may replace this array with a
            /// one-element array, and that replacement persists across calls.
            /// </summary>
            private string[] instrumentCodes;

            public Params(string[] instruments)
            {
                instrumentCodes = instruments;
            }

            public string[] Fields { get; set; }

            public FinancialContracts.Output[] Outputs { get; set; }

            public string InstrumentTag { get; set; }
            public string InstrumentCode { get; set; }
            public double? Strike { get; set; }
            public FinancialContracts.BuySell? BuySell { get; set; }
            public FinancialContracts.CallPut? CallPut { get; set; }
            public OptionEti.ExerciseStyle? ExerciseStyle { get; set; }
            public string EndDate { get; set; }
            public string UnderlyingInstrument { get; set; }
            public OptionEti.IEtiPricingDefinitionParams PricingDefinition { get; set; }
            public double? LotSize { get; set; }
            public int? DealContract { get; set; }
            public OptionEti.IEtiAsianDefinitionParams AsianDefinition { get; set; }
            public OptionEti.IEtiBarrierDefinitionParams BarrierDefinition { get; set; }
            public OptionEti.IEtiDoubleBarrierDefinitionParams DoubleBarrierDefinition { get; set; }
            public OptionEti.IEtiBinaryDefinitionParams BinaryDefinition { get; set; }
            public OptionEti.IEtiCbbcDefinitionParams CbbcDefinition { get; set; }
            /// <summary>
            /// Passed unchanged to the endpoint definition as request metadata.
            /// </summary>
            public object Closure { get; set; }
            public JObject ExtendedParams { get; set; }
            /// <summary>
            /// Reassigned on every GetDataAsync call, so each call builds a fresh request
            /// definition.
            /// </summary>
            private IEndpointDefinition EndpointDefinition { get; set; }

            public Task<IEndpointResponse> GetDataAsync(Core.ISession session, CancellationToken cancellationToken = default)
            {
                // The URL is looked up in the session's configuration by API name and endpoint
                // key, so the target is set by configuration rather than by code.
                var endpoint = session.ConfigDb.ApiUrl("data.quantitative-analytics-financial-contracts", "financial-contracts.sync");

                // create POST request definition
                EndpointDefinition = EndpointRequest.Definition(endpoint)
                    .Method(EndpointRequest.Method.POST);

                // Create POST body
                JObject body = new()
                {
                    { "universe", Serialize() }
                };
                // Fields and outputs are added only when set. An empty array is still sent as an
                // empty JSON array, because only null is skipped.
                if (Fields is not null)
                {
                    body.Add("fields", new JArray(Fields));
                }

                if (Outputs is not null) // optional
                {
                    // Outputs are sent by enum member name.
                    body.Add("outputs", new JArray(Outputs.Select(o => o.ToString())));
                }

                // add the body to the request
                EndpointDefinition.BodyParameters(body);
                // add metadata to the request
                EndpointDefinition.Closure(Closure);

                // The method is not async: it returns the endpoint's task as is, so exceptions
                // thrown while building the request reach the caller directly rather than through
                // the task.
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            // JSON conversion
            public JToken Serialize()
            {
                // Create the final array
                JArray instrumentsItem = new();
                // With no codes, one empty placeholder entry is inserted so the loop still emits
                // exactly one instrument, built from whatever InstrumentCode the builder set. For
                // example, a definition built with no codes and then InstrumentCode(x) serializes
                // to a one-element array carrying instrumentCode x.
                if (instrumentCodes.Length == 0)
                {
                    System.Array.Resize(ref instrumentCodes, 1);
                    instrumentCodes[0] = "";
                }

                foreach (string instrument in instrumentCodes)
                {
                    // A non-empty code overwrites the shared InstrumentCode property before
                    // InstrumentDefinition reads it, so all entries share every other setting and
                    // differ only in their code. The property keeps the last code after the loop,
                    // and an empty code reuses the code written before it. For codes {"A", "",
                    // "B"} the entries get A, A, B.
                    if (instrument.Length > 0)
                    {
                        InstrumentCode = instrument;
                    }

                    // Create the instrument definition
                    JObject instrumentBody = new JObject()
                    {
                        { "instrumentType", "Option" },
                        { "instrumentDefinition", InstrumentDefinition() }
                    };

                    // add pricing parameters
                    if (PricingDefinition is IFinancialAssetType pricingDefinition)
                    {
                        // Pricing parameters are serialized again for each instrument, so every
                        // entry gets its own JSON object with the same values.
                        instrumentBody.Add("pricingParameters", pricingDefinition.Serialize());
                    }

                    // merge with extended params
                    if (ExtendedParams is not null)
                    {
                        // The extended parameters are deep-cloned per instrument and the generated
                        // body is merged onto the clone. ExtendedParams itself is therefore never
                        // modified, and where a key exists in both, the generated content is
                        // merged over the extended one.
                        if (ExtendedParams.DeepClone() is JObject cloneResult)
                        {
                            cloneResult.Merge(instrumentBody);
                            instrumentBody = cloneResult;
                        }
                    }

                    instrumentsItem.Add(instrumentBody);
                }
                return instrumentsItem;
            }

            /// <summary>
            /// Builds the instrumentDefinition object. underlyingType is always "Eti"; every other
            /// key appears only when its setting is non-null, and each sub-definition is included
            /// only if its Properties object implements IFinancialAssetType.
            /// </summary>
            internal JToken InstrumentDefinition()
            {
                JObject body = new JObject()
                {
                    ["underlyingType"] = "Eti"
                };

                if (BuySell.HasValue)
                {
                    body.Add("buySell", BuySell.ToString());
                }

                if (CallPut.HasValue)
                {
                    body.Add("callPut", CallPut.ToString());
                }

                if (EndDate is not null)
                {
                    body.Add("endDate", EndDate);
                }

                if (ExerciseStyle.HasValue)
                {
                    body.Add("exerciseStyle", ExerciseStyle.ToString());
                }

                if (InstrumentTag is not null)
                {
                    body.Add("instrumentTag", InstrumentTag);
                }

                if (Strike.HasValue)
                {
                    body.Add("strike", Strike);
                }

                if (UnderlyingInstrument is not null)
                {
                    // The underlying code is wrapped in its own object under underlyingDefinition
                    // rather than sent as a bare string.
                    body.Add("underlyingDefinition", new JObject() { ["instrumentCode"] = UnderlyingInstrument });
                }

                if (AsianDefinition is IFinancialAssetType asianDefinition)
                {
                    body.Add("asianDefinition", asianDefinition.Serialize());
                }

                if (BarrierDefinition is IFinancialAssetType barrierDefinition)
                {
                    body.Add("barrierDefinition", barrierDefinition.Serialize());
                }

                if (CbbcDefinition is IFinancialAssetType cbbcDefinition)
                {
                    body.Add("cbbcDefinition", cbbcDefinition.Serialize());
                }

                if (BinaryDefinition is IFinancialAssetType binaryDefinition)
                {
                    body.Add("binaryDefinition", binaryDefinition.Serialize());
                }

                if (DealContract.HasValue)
                {
                    // The key is written as "DealContract", starting with a capital letter, unlike
                    // the other keys.
                    body.Add("DealContract", DealContract);
                }

                if (DoubleBarrierDefinition is IFinancialAssetType doubleBarrierDefinition)
                {
                    // The JSON key is the plural doubleBarriersDefinition, while the property name
                    // is singular.
                    body.Add("doubleBarriersDefinition", doubleBarrierDefinition.Serialize());
                }

                if (InstrumentCode is not null)
                {
                    body.Add("instrumentCode", InstrumentCode);
                }

                if (LotSize.HasValue)
                {
                    body.Add("lotSize", LotSize);
                }

                return body;
            }
        }

        private readonly Params RequestParams;
        /// <summary>
        /// Configuration entry fetched from the first session passed to GetDataAsync and reused
        /// afterwards, even when a later call passes a different session.
        /// </summary>
        private JToken? _dataConfig;

        /// <summary>
        /// The params array lets callers pass zero, one or many codes; zero codes triggers the
        /// single-placeholder path in Serialize.
        /// </summary>
        public OptionEtiDefinition(params string[] instrumentCodes)
        {
            RequestParams = new Params(instrumentCodes);
        }

        public JToken Serialize() => RequestParams.Serialize();

        public IOptionEtiDefinition PricingParams(OptionEti.IEtiPricingDefintion pricing)
        {
            // Only the Properties object is kept, not the builder, so later setter calls on that
            // builder still change this request. The same holds for the other sub-definition
            // setters below.
            RequestParams.PricingDefinition = pricing.Properties;
            return this;
        }

        public IOptionEtiDefinition BuySell(FinancialContracts.BuySell buySell)
        {
            RequestParams.BuySell = buySell;
            return this;
        }

        public IOptionEtiDefinition CallPut(FinancialContracts.CallPut callPut)
        {
            RequestParams.CallPut = callPut;
            return this;
        }

        public IOptionEtiDefinition DealContract(int contract)
        {
            RequestParams.DealContract = contract;
            return this;
        }

        public IOptionEtiDefinition EndDate(System.DateTime date)
        {
            // A DateTime is written in the "O" round-trip format; the string overload stores its
            // argument as given.
            RequestParams.EndDate = $"{date:O}";
            return this;
        }

        public IOptionEtiDefinition EndDate(string date)
        {
            RequestParams.EndDate = date;
            return this;
        }

        public IOptionEtiDefinition ExcerciseStyle(OptionEti.ExerciseStyle style)
        {
            RequestParams.ExerciseStyle = style;
            return this;
        }

        public IOptionEtiDefinition InstrumentCode(string ric)
        {
            RequestParams.InstrumentCode = ric;
            return this;
        }

        public IOptionEtiDefinition InstrumentTag(string tag)
        {
            RequestParams.InstrumentTag = tag;
            return this;
        }

        public IOptionEtiDefinition LotSize(double lotSize)
        {
            RequestParams.LotSize = lotSize;
            return this;
        }

        public IOptionEtiDefinition Strike(double strike)
        {
            RequestParams.Strike = strike;
            return this;
        }

        public IOptionEtiDefinition UnderlyingInstrument(string underlying)
        {
            RequestParams.UnderlyingInstrument = underlying;
            return this;
        }

        public IOptionEtiDefinition DoubleBarriersDefinition(OptionEti.IEtiDoubleBarrierDefinition barrier)
        {
            RequestParams.DoubleBarrierDefinition = barrier.Properties;
            return this;
        }

        public IOptionEtiDefinition CBBCDefinition(OptionEti.IEtiCbbcDefinition cbbc)
        {
            RequestParams.CbbcDefinition = cbbc.Properties;
            return this;
        }

        public IOptionEtiDefinition Fields(params string[] fields)
        {
            RequestParams.Fields = fields;
            return this;
        }

        public IOptionEtiDefinition Fields(System.Collections.Generic.IEnumerable<string> fields)
        {
            // The enumerable is copied to an array right away, so later changes to the source
            // collection do not affect the request.
            RequestParams.Fields = fields.ToArray();
            return this;
        }

        public IOptionEtiDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IOptionEtiDefinition Outputs(params FinancialContracts.Output[] outputs)
        {
            RequestParams.Outputs = outputs;
            return this;
        }

        public IOptionEtiDefinition Outputs(System.Collections.Generic.IEnumerable<FinancialContracts.Output> outputs)
        {
            RequestParams.Outputs = outputs.ToArray();
            return this;
        }

        public IOptionEtiDefinition AsianDefinition(OptionEti.IEtiAsianDefinition asian)
        {
            RequestParams.AsianDefinition = asian.Properties;
            return this;
        }

        public IOptionEtiDefinition BarrierDefinition(OptionEti.IEtiBarrierDefintion barrier)
        {
            RequestParams.BarrierDefinition = barrier.Properties;
            return this;
        }

        public IOptionEtiDefinition BinaryDefinition(OptionEti.IEtiBinaryDefinition binary)
        {
            RequestParams.BinaryDefinition = binary.Properties;
            return this;
        }

        public IOptionEtiDefinition ExtendedParams(JObject extendedParams)
        {
            // Stored by reference and deep-cloned only at serialization, so edits made to the
            // JObject before the request is sent still take effect.
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        /// <summary cref="IDataResolver.GetData(CancellationToken)">
        public IDataSetResponse GetData(CancellationToken cancellationToken = default) => GetDataAsync(cancellationToken).GetAwaiter().GetResult();

        /// <summary cref="IDataResolver.GetData(Core.ISession, CancellationToken)">
        public IDataSetResponse GetData(Core.ISession session, CancellationToken cancellationToken = default) => GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();

        /// <summary cref="IDataResolver.GetData(System.Action{IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession}, CancellationToken)">
        public IDataSetResponse GetData(System.Action<IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession> cb, CancellationToken cancellationToken = default) => GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();

        /// <summary cref="IDataResolver.GetData(Core.ISession, System.Action{IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession}, CancellationToken)">
        public IDataSetResponse GetData(Core.ISession session, System.Action<IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession> cb, CancellationToken cancellationToken = default) => GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();

        /// <summary cref="IDataResolver.GetDataAsync(CancellationToken)">
        public Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default) => GetDataAsync(Core.Session.DefaultSession, null, cancellationToken);

        /// <summary cref="IDataResolver.GetDataAsync(Core.ISession, CancellationToken)">
        public Task<IDataSetResponse> GetDataAsync(Core.ISession session, CancellationToken cancellationToken = default) => GetDataAsync(session, null, cancellationToken);

        /// <summary cref="IDataResolver.GetDataAsync(System.Action{IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession}, CancellationToken)">
        public Task<IDataSetResponse> GetDataAsync(System.Action<IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession> cb, CancellationToken cancellationToken = default) => GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken);

        /// <summary cref="IDataResolver.GetDataAsync(Core.ISession, System.Action{IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession}, CancellationToken)">
        public Task<IDataSetResponse> GetDataAsync(Core.ISession session, System.Action<IDataSetResponse, IOptionEtiDefinitionParams, Core.ISession> cb, CancellationToken cancellationToken = default)
        {
            // Every overload ends up here. Those without a session pass
            // Core.Session.DefaultSession, and the synchronous GetData forms block on this task
            // with GetAwaiter().GetResult(), which rethrows the original exception rather than an
            // AggregateException. A null session throws ArgumentNullException before any lookup.
            if (session is null)
            {
                throw new System.ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }

            if (_dataConfig is null)
            {
                // Read lazily on the first call, so building a definition needs no session.
                _dataConfig = session.ConfigDb.ApiParam("data.quantitative-analytics-financial-contracts.data");
            }
            // RequestParams, which implements IDataAccessor, is handed over with the callback and
            // the cached configuration; how and when its GetDataAsync runs is decided by
            // ProcessResponseAsync.
            return DataSetResponse.ProcessResponseAsync(session, RequestParams, cb, _dataConfig, cancellationToken);
        }

        /// <summary>
        /// Exposes the live Params object, so values read through it reflect any later builder
        /// calls, including InstrumentCode changes made by Serialize.
        /// </summary>
        public IOptionEtiDefinitionParams Properties => RequestParams;
    }
}
