/*
 * Declares a chainable builder for an OptionFx request. Each setter returns IOptionFxDefinition
 * and covers the currency cross, strike, direction, style, expiry or tenor, delivery, notional,
 * settlement, payoff definitions and a dual-currency variant. After that, GetData or GetDataAsync
 * runs the request. As an IFinancialAssetType it can Serialize itself, and Properties exposes the
 * stored values as IOptionFxDefinitionParams.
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
	public interface IOptionFxDefinition : IFinancialAssetType
	{
		IOptionFxDefinition InstrumentTag(string tag);
		/// <summary>
		/// FxCrossCode takes the pair as a string and sits next to InstrumentTag; unlike the
		/// OptionEti builder, this builder has no InstrumentCode setter.
		/// </summary>
		IOptionFxDefinition FxCrossCode(string code);
		IOptionFxDefinition PricingParams(OptionFx.IFxPricingDefinition pricing);
		IOptionFxDefinition Fields(params string[] fields);
		IOptionFxDefinition Fields(IEnumerable<string> fields);
		IOptionFxDefinition Outputs(params FinancialContracts.Output[] outputs);
		IOptionFxDefinition Outputs(IEnumerable<FinancialContracts.Output> outputs);
		IOptionFxDefinition Strike(double strike);
		IOptionFxDefinition BuySell(FinancialContracts.BuySell buySell);
		IOptionFxDefinition CallPut(FinancialContracts.CallPut callPut);
		IOptionFxDefinition ExcerciseStyle(OptionFx.ExerciseStyle style);
		/// <summary>
		/// Dates accept a DateTime or a string, while the params view holds EndDate and
		/// DeliveryDate as strings.
		/// </summary>
		IOptionFxDefinition EndDate(DateTime date);
		IOptionFxDefinition EndDate(string date);
		/// <summary>
		/// The payoff setters take nested OptionFx definitions; DoubleBinary and ForwardStart exist
		/// here but not on the OptionEti builder.
		/// </summary>
		IOptionFxDefinition AsianDefinition(OptionFx.IFxAsianDefinition asian);
		IOptionFxDefinition BarrierDefinition(OptionFx.IFxBarrierDefinition barrier);
		IOptionFxDefinition DoubleBarriersDefinition(OptionFx.IFxDoubleBarrierDefinition barrier);
		IOptionFxDefinition BinaryDefinition(OptionFx.IFxBinaryDefinition binary);
		IOptionFxDefinition DoubleBinaryDefinition(OptionFx.IFxDoubleBinaryDefinition binary);
		IOptionFxDefinition ForwardStartDefinition(OptionFx.IFxForwardStartDefinition forward);
		/// <summary>
		/// Tenor is a free string next to EndDate, and this interface sets no rule between the two.
		/// </summary>
		IOptionFxDefinition Tenor(string tenor);
		IOptionFxDefinition DeliveryDate(DateTime date);
		IOptionFxDefinition DeliveryDate(string date);
		/// <summary>
		/// NotionalAmount is a plain double here but a double? in the params view, where null means
		/// unset.
		/// </summary>
		IOptionFxDefinition NotionalAmount(double amt);
		IOptionFxDefinition NotionalCcy(string ccy);
		IOptionFxDefinition SettlementType(OptionFx.SettlementType settlementType);
		/// <summary>
		/// marginPct defaults to 0, so FxDualCurrencyDefinition(date) is the same call as passing 0
		/// explicitly. The params view has a DualCurrencyDefinition member with its own params
		/// type.
		/// </summary>
		IOptionFxDefinition FxDualCurrencyDefinition(DateTime depositeStartDate, double marginPct = 0);
		IOptionFxDefinition FxDualCurrencyDefinition(string depositeStartDate, double marginPct = 0);
		IOptionFxDefinition Closure(object closure);
		IOptionFxDefinition ExtendedParams(JObject extendedParams);

		IDataSetResponse GetData(CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IOptionFxDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken));

		IOptionFxDefinitionParams Properties
		{
			get;
		}
	}
}
