/*
 * Declares a chainable builder for an OptionEti pricing request. Every setter returns
 * IOptionEtiDefinition, so identity, strike, direction, style, expiry, underlying, payoff
 * definitions and sizing can be set in one expression before GetData or GetDataAsync runs the
 * request. As an IFinancialAssetType it can also Serialize itself to JSON, and Properties exposes
 * the values that were set as IOptionEtiDefinitionParams.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IOptionEtiDefinition : IFinancialAssetType
	{
		IOptionEtiDefinition InstrumentTag(string tag);

		IOptionEtiDefinition InstrumentCode(string ric);

		IOptionEtiDefinition PricingParams(OptionEti.IEtiPricingDefintion pricing);

		/// <summary>
		/// The params and IEnumerable overloads let a caller pass either literal names or an
		/// existing collection.
		/// </summary>
		IOptionEtiDefinition Fields(params string[] fields);

		IOptionEtiDefinition Fields(IEnumerable<string> fields);

		IOptionEtiDefinition Outputs(params FinancialContracts.Output[] outputs);

		IOptionEtiDefinition Outputs(IEnumerable<FinancialContracts.Output> outputs);

		IOptionEtiDefinition Strike(double strike);

		IOptionEtiDefinition BuySell(FinancialContracts.BuySell buySell);

		IOptionEtiDefinition CallPut(FinancialContracts.CallPut callPut);

		IOptionEtiDefinition ExcerciseStyle(OptionEti.ExerciseStyle style);

		/// <summary>
		/// EndDate accepts a DateTime or a string, but the params interface keeps it only as a
		/// string.
		/// </summary>
		IOptionEtiDefinition EndDate(DateTime date);

		IOptionEtiDefinition EndDate(string date);

		IOptionEtiDefinition UnderlyingInstrument(string underlying);

		/// <summary>
		/// Each payoff setter takes a nested definition, and the params interface exposes a
		/// matching params type for each one: Asian, barrier, double barrier, binary and CBBC.
		/// </summary>
		IOptionEtiDefinition AsianDefinition(OptionEti.IEtiAsianDefinition asian);

		IOptionEtiDefinition BarrierDefinition(OptionEti.IEtiBarrierDefintion barrier);

		IOptionEtiDefinition DoubleBarriersDefinition(OptionEti.IEtiDoubleBarrierDefinition barrier);

		IOptionEtiDefinition BinaryDefinition(OptionEti.IEtiBinaryDefinition binary);

		IOptionEtiDefinition CBBCDefinition(OptionEti.IEtiCbbcDefinition cbbc);

		IOptionEtiDefinition LotSize(double lotSize);

		IOptionEtiDefinition DealContract(int contract);

		/// <summary>
		/// Closure accepts any object, and ExtendedParams takes a raw JObject.
		/// </summary>
		IOptionEtiDefinition Closure(object closure);

		IOptionEtiDefinition ExtendedParams(JObject extendedParams);

		IDataSetResponse GetData(CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// The callback overloads receive the response, the params view and an ISession.
		/// </summary>
		IDataSetResponse GetData(Action<IDataSetResponse, IOptionEtiDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IOptionEtiDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IOptionEtiDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IOptionEtiDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IOptionEtiDefinitionParams Properties
		{
			get;
		}
	}
}
