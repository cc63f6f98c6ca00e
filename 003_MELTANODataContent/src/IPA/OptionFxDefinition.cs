/*
 * Builds and sends an FX option pricing request. Fluent setters on OptionFxDefinition write into
 * one private Params object and return the same definition for chaining. Sub-definitions such as
 * barrier, binary, Asian or forward-start are kept only as their Properties objects. Every
 * GetData/GetDataAsync overload ends in one async method, which checks the session, loads the data
 * config once and hands Params to DataSetResponse.ProcessResponseAsync. Params, as the data
 * accessor, builds a POST body whose "universe" is the serialized option, plus optional fields and
 * outputs.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.IPA
{
    internal class OptionFxDefinition : IOptionFxDefinition, IFinancialAssetType
    {
        /// <summary>
        /// Filled from the first session used and then reused, even when a later call passes a
        /// different session.
        /// </summary>
        private JToken _dataConfig;

        /// <summary>
        /// Delegates to Params so the whole definition can also be treated as an
        /// IFinancialAssetType.
        /// </summary>
        public JToken Serialize() => RequestParams.Serialize();

        public IOptionFxDefinition PricingParams(OptionFx.IFxPricingDefinition pricing)
        {
            RequestParams.PricingDefinition = pricing.Properties;
            return this;
        }

        public IOptionFxDefinition BarrierDefinition(OptionFx.IFxBarrierDefinition barrier)
        {
            RequestParams.BarrierDefinition = barrier.Properties;
            return this;
        }

        public IOptionFxDefinition BuySell(FinancialContracts.BuySell buySell)
        {
            RequestParams.BuySell = buySell;
            return this;
        }

        public IOptionFxDefinition CallPut(FinancialContracts.CallPut callPut)
        {
            RequestParams.CallPut = callPut;
            return this;
        }

        public IOptionFxDefinition DealContract(int contract)
        {
            RequestParams.DealContract = contract;
            return this;
        }

        public IOptionFxDefinition DeliveryDate(DateTime date)
        {
            // The DateTime overload formats with the round-trip "O" specifier, so the stored text
            // carries fractional seconds and the kind or offset marker.
            RequestParams.DeliveryDate = $"{date:O}";
            return this;
        }

        public IOptionFxDefinition DeliveryDate(string date)
        {
            // The string overload stores the text as given, with no parsing or reformatting.
            RequestParams.DeliveryDate = date;
            return this;
        }

        public IOptionFxDefinition EndDate(DateTime date)
        {
            RequestParams.EndDate = $"{date:O}";
            return this;
        }

        public IOptionFxDefinition EndDate(string date)
        {
            RequestParams.EndDate = date;
            return this;
        }

        /// <summary>
        /// Stores the exercise style; the method name is kept as it stands.
        /// </summary>
        public IOptionFxDefinition ExcerciseStyle(OptionFx.ExerciseStyle style)
        {
            RequestParams.ExerciseStyle = style;
            return this;
        }

        public IOptionFxDefinition InstrumentTag(string tag)
        {
            RequestParams.InstrumentTag = tag;
            return this;
        }

        public IOptionFxDefinition LotSize(double lotSize)
        {
            RequestParams.LotSize = lotSize;
            return this;
        }

        public IOptionFxDefinition NotionalAmount(double amt)
        {
            RequestParams.NotionalAmount = amt;
            return this;
        }

        public IOptionFxDefinition NotionalCcy(string ccy)
        {
            RequestParams.NotionalCcy = ccy;
            return this;
        }

        public IOptionFxDefinition SettlementType(OptionFx.SettlementType settlementType)
        {
            RequestParams.SettlementType = settlementType;
            return this;
        }

        public IOptionFxDefinition Strike(double strike)
        {
            RequestParams.Strike = strike;
            return this;
        }

        public IOptionFxDefinition Tenor(string tenor)
        {
            RequestParams.Tenor = tenor;
            return this;
        }

        public IOptionFxDefinition DoubleBarriersDefinition(OptionFx.IFxDoubleBarrierDefinition barrier)
        {
            RequestParams.DoubleBarrierDefinition = barrier.Properties;
            return this;
        }

        public IOptionFxDefinition DoubleBinaryDefinition(OptionFx.IFxDoubleBinaryDefinition binary)
        {
            RequestParams.DoubleBinaryDefinition = binary.Properties;
            return this;
        }

        public IOptionFxDefinition BinaryDefinition(OptionFx.IFxBinaryDefinition binary)
        {
            RequestParams.BinaryDefinition = binary.Properties;
            return this;
        }

        /// <summary>
        /// Creates the dual-currency definition inline from an "O"-formatted date. Because
        /// MarginPercent is not nullable, the default margin of 0 is still sent.
        /// </summary>
        public IOptionFxDefinition FxDualCurrencyDefinition(DateTime depositeStartDate, double marginPct = 0)
        {
            RequestParams.DualCurrencyDefinition = new OptionFxDualCurrencyDefinition($"{depositeStartDate:O}", marginPct).Properties;
            return this;
        }

        public IOptionFxDefinition FxDualCurrencyDefinition(string depositeStartDate, double marginPct = 0)
        {
            RequestParams.DualCurrencyDefinition = new OptionFxDualCurrencyDefinition(depositeStartDate, marginPct).Properties;
            return this;
        }

        public IOptionFxDefinition Fields(params string[] fields)
        {
            // The params array is stored as passed. An array the caller passes explicitly and
            // later changes will therefore change the request too.
            RequestParams.Fields = fields;
            return this;
        }

        public IOptionFxDefinition Fields(System.Collections.Generic.IEnumerable<string> fields)
        {
            // ToArray takes a snapshot, so later changes to the source sequence do not affect the
            // request.
            RequestParams.Fields = fields.ToArray();
            return this;
        }

        public IOptionFxDefinition Closure(object closure)
        {
            // The closure is passed to the endpoint definition, not written into the request body.
            RequestParams.Closure = closure;
            return this;
        }

        public IOptionFxDefinition Outputs(params FinancialContracts.Output[] outputs)
        {
            RequestParams.Outputs = outputs;
            return this;
        }

        public IOptionFxDefinition Outputs(System.Collections.Generic.IEnumerable<FinancialContracts.Output> outputs)
        {
            RequestParams.Outputs = outputs.ToArray();
            return this;
        }

        public IOptionFxDefinition AsianDefinition(OptionFx.IFxAsianDefinition asian)
        {
            RequestParams.AsianDefinition = asian.Properties;
            return this;
        }

        public IOptionFxDefinition ForwardStartDefinition(OptionFx.IFxForwardStartDefinition forward)
        {
            RequestParams.ForwardStartDefinition = forward.Properties;
            return this;
        }

        public IOptionFxDefinition FxCrossCode(string code)
        {
            RequestParams.FxCrossCode = code;
            return this;
        }

        public IOptionFxDefinition ExtendedParams(JObject extendedParams)
        {
            // Applied only at Serialize time, where it is merged underneath the generated
            // instrument object.
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        /// <summary>
        /// The synchronous overloads block on the async path through GetAwaiter().GetResult().
        /// Exceptions therefore surface directly rather than wrapped in an AggregateException.
        /// </summary>
        public IDataSetResponse GetData(CancellationToken cancellationToken = default) =>
            GetDataAsync(cancellationToken).GetAwaiter().GetResult();

        public IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default) =>
            GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();

        public IDataSetResponse
            GetData(Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb,
                CancellationToken cancellationToken = default) =>
            GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();

        public IDataSetResponse GetData(ISession session,
            Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb,
            CancellationToken cancellationToken = default) =>
            GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Uses Session.DefaultSession. If no default session is set, this reaches the null check
        /// below and throws.
        /// </summary>
        public Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default) =>
            GetDataAsync(Session.DefaultSession, null, cancellationToken);

        public Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default) =>
            GetDataAsync(session, null, cancellationToken);

        public Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb,
            CancellationToken cancellationToken = default) =>
            GetDataAsync(Session.DefaultSession, cb, cancellationToken);

        public Task<IDataSetResponse> GetDataAsync(ISession session,
            Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb,
            CancellationToken cancellationToken = default)
        {
            // Rejects a null session before any config lookup or request building.
            if (session == null)
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");

            // Loaded lazily on first use and cached in _dataConfig for later calls.
            if (_dataConfig == null)
                _dataConfig = session.ConfigDb.ApiParam("data.quantitative-analytics-financial-contracts.data");

            // Passes the Params object itself, so the callback receives these parameters together
            // with the response and session.
            return DataSetResponse.ProcessResponseAsync(session, RequestParams, cb, _dataConfig, cancellationToken);
        }
        
        /// <summary>
        /// Created once per definition and never replaced. Reusing a definition for a second
        /// request therefore keeps every value set earlier.
        /// </summary>
        private Params RequestParams { get; } = new Params();
        public IOptionFxDefinitionParams Properties => RequestParams;
        
        /// <summary>
        /// Every value is nullable so that serialization can leave out anything that was never set.
        /// </summary>
        internal class Params : Data.IDataAccessor, IOptionFxDefinitionParams, IFinancialAssetType
        {
            public string[]? Fields { get; set; }
            public FinancialContracts.Output[]? Outputs { get; set; }
            public string? FxCrossCode { get; set; }
            public string? InstrumentTag { get; set; }
            public double? Strike { get; set; }
            public FinancialContracts.BuySell? BuySell { get; set; }
            public FinancialContracts.CallPut? CallPut { get; set; }
            public OptionFx.ExerciseStyle? ExerciseStyle { get; set; }
            public string? EndDate { get; set; }
            public OptionFx.IFxPricingDefinitionParams? PricingDefinition { get; set; }
            public OptionFx.IFxAsianDefinitionParams? AsianDefinition { get; set; }
            public OptionFx.IFxBarrierDefinitionParams? BarrierDefinition { get; set; }
            public OptionFx.IFxDoubleBarrierDefinitionParams? DoubleBarrierDefinition { get; set; }
            public OptionFx.IFxBinaryDefinitionParams? BinaryDefinition { get; set; }
            public OptionFx.IFxDoubleBinaryDefinitionParams? DoubleBinaryDefinition { get; set; }
            public OptionFx.IFxForwardStartDefinitionParams? ForwardStartDefinition { get; set; }
            public double? LotSize { get; set; }
            public int? DealContract { get; set; }
            public string? Tenor { get; set; }
            public string? DeliveryDate { get; set; }
            public double? NotionalAmount { get; set; }
            public string? NotionalCcy { get; set; }
            public OptionFx.SettlementType? SettlementType { get; set; }
            public OptionFx.IFxDualCurrencyDefinitionParams? DualCurrencyDefinition { get; set; }
            public object? Closure { get; set; }
            public JObject? ExtendedParams { get; set; }

            /// <summary>
            /// Rebuilt on every GetDataAsync call, so it always reflects the current parameters.
            /// </summary>
            private IEndpointDefinition EndpointDefinition { get; set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session,
                System.Threading.CancellationToken cancellationToken = default)
            {
                // The endpoint URL comes from the session's config, not from a fixed string.
                string url = session.ConfigDb.ApiUrl("data.quantitative-analytics-financial-contracts", "financial-contracts.sync");
                EndpointDefinition = EndpointRequest.Definition(url).Method(EndpointRequest.Method.POST);

                // Resulting body shape: {"universe":[{instrumentType, instrumentDefinition, ...}],
                // "fields":[...], "outputs":[...]}, where the last two keys are optional.
                var body = new JObject{
                    {
                        "universe",
                        Serialize()
                        }
                };

                if (Fields != null)
                    body.Add("fields", new JArray(Fields));

                // Outputs are sent as their enum member names.
                if (Outputs != null)
                    body.Add("outputs", new JArray(Outputs.Select(o => o.ToString())));

                EndpointDefinition.BodyParameters(body);
                EndpointDefinition.Closure(Closure);
                
                // The request goes out as a POST with the body and closure attached above.
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }
            
            // Serialize payload universe IPA request
            // from OptionFxDefinition parameters
            public JToken Serialize()
            {
                var jArray = new JArray();
                JObject jObject = new JObject
                {
                    ["instrumentType"] = "Option",
                    ["instrumentDefinition"] = InstrumentDefinition()
                };

                // Pricing parameters are added only if the stored object also implements
                // IFinancialAssetType; otherwise they are left out without an error.
                if (PricingDefinition is IFinancialAssetType pricingParameters)
                    jObject.Add("pricingParameters", pricingParameters.Serialize());

                if(ExtendedParams != null)
                {
                    // The caller's ExtendedParams is deep-cloned so it is never changed. The
                    // generated object is then merged into the clone, so generated values win on
                    // shared keys. Nested objects combine, and arrays are concatenated under the
                    // default merge settings. For example, extended {"instrumentType":"X","foo":1}
                    // ends up with instrumentType "Option" and keeps foo.
                    var options = ExtendedParams.DeepClone() as JObject;
                    options.Merge(jObject);
                    jObject = options;
                }

                // The universe is always a one-element array that holds this single option.
                jArray.Add(jObject);

                return jArray;
            }

            internal JToken InstrumentDefinition()
            {
                // underlyingType is always "Fx". Every other key below is added only when its
                // value is non-null, and enums are written as their member names.
                var instrument = new JObject
                {
                    ["underlyingType"] = "Fx"
                };

                if (BuySell != null)
                    instrument.Add("buySell", BuySell.ToString());

                if (CallPut != null)
                    instrument.Add("callPut", CallPut.ToString());

                if (EndDate != null)
                    instrument.Add("endDate", EndDate!);

                if (ExerciseStyle != null)
                    instrument.Add("exerciseStyle", ExerciseStyle.ToString());

                if (InstrumentTag != null)
                    instrument.Add("instrumentTag", InstrumentTag!);

                if (Strike != null)
                    instrument.Add("strike", Strike!);

                if (DeliveryDate != null)
                    instrument.Add("deliveryDate", DeliveryDate!);

                if (NotionalAmount != null)
                    instrument.Add("notionalAmount", NotionalAmount!);

                if (NotionalCcy != null)
                    instrument.Add("notionalCcy", NotionalCcy!);

                if (SettlementType != null)
                    instrument.Add("settlementType", SettlementType.ToString());

                if (Tenor != null)
                    instrument.Add("tenor", Tenor!);

                if (LotSize != null)
                    instrument.Add("lotSize", LotSize!);

                if (DealContract != null)
                    instrument.Add("dealContract", DealContract!);

                // Sub-definitions are appended after the scalar fields.
                AddDefinitionFields(instrument);

                return instrument;
            }

            /// <summary>
            /// fxCrossCode is nested under underlyingDefinition. Each sub-definition is written
            /// only when set and when its params implement IFinancialAssetType. Note that the
            /// double-barrier key is spelled "doubleBarriersDefinition".
            /// </summary>
            private void AddDefinitionFields(JObject instrument)
            {
                if (FxCrossCode != null)
                    instrument.Add("underlyingDefinition", new JObject { ["fxCrossCode"] = FxCrossCode });

                if (AsianDefinition is IFinancialAssetType asianParams)
                    instrument.Add("asianDefinition", asianParams.Serialize());

                if (BarrierDefinition is IFinancialAssetType barrierParams)
                    instrument.Add("barrierDefinition", barrierParams.Serialize());

                if (BinaryDefinition is IFinancialAssetType binaryParams)
                    instrument.Add("binaryDefinition", binaryParams.Serialize());

                if (DoubleBarrierDefinition is IFinancialAssetType doubleBarrierParams)
                    instrument.Add("doubleBarriersDefinition", doubleBarrierParams.Serialize());

                if (DoubleBinaryDefinition is IFinancialAssetType doubleBinaryParams)
                    instrument.Add("doubleBinaryDefinition", doubleBinaryParams.Serialize());

                if (DualCurrencyDefinition is IFinancialAssetType dualCurrencyParams)
                    instrument.Add("dualCurrencyDefinition", dualCurrencyParams.Serialize());

                if (ForwardStartDefinition is IFinancialAssetType forwardStartParams)
                    instrument.Add("forwardStartDefinition", forwardStartParams.Serialize());
            }
        }
    }
}
