/*
 * Read-only view of an OptionFx definition in which each member is tagged with a key name.
 * Identity and outputs use OptionalParam, option terms and nested definitions use
 * ObjectOptionalParam, and the closure and raw JSON use marker attributes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IOptionFxDefinitionParams
	{
		[OptionalParam("fields")]
		string[] Fields { get; }
		[OptionalParam("outputs")]
		FinancialContracts.Output[] Outputs { get; }
		/// <summary>
		/// Where the OptionEti params have instrumentCode, these params have the fxCrossCode key.
		/// </summary>
		[OptionalParam("fxCrossCode")]
		string FxCrossCode { get; }
		[OptionalParam("instrumentTag")]
		string InstrumentTag { get; }

		/// <summary>
		/// Nullable members separate unset (null) from real values, such as a strike of 0.
		/// </summary>
		[ObjectOptionalParam("strike")]
		double? Strike { get; }
		[ObjectOptionalParam("buySell")]
		FinancialContracts.BuySell? BuySell { get; }
		[ObjectOptionalParam("callPut")]
		FinancialContracts.CallPut? CallPut { get; }
		[ObjectOptionalParam("exerciseStyle")]
		OptionFx.ExerciseStyle? ExerciseStyle { get; }
		[ObjectOptionalParam("endDate")]
		string EndDate { get; }

		[ObjectOptionalParam("pricingDefinition")]
		OptionFx.IFxPricingDefinitionParams PricingDefinition { get; }

		[ObjectOptionalParam("asianDefinition")]
		OptionFx.IFxAsianDefinitionParams AsianDefinition { get; }
		[ObjectOptionalParam("barrierDefinition")]
		OptionFx.IFxBarrierDefinitionParams BarrierDefinition { get; }
		[ObjectOptionalParam("doubleBarrierDefinition")]
		OptionFx.IFxDoubleBarrierDefinitionParams DoubleBarrierDefinition { get; }
		[ObjectOptionalParam("binaryDefinition")]
		OptionFx.IFxBinaryDefinitionParams BinaryDefinition { get; }
		[ObjectOptionalParam("doubleBinaryDefinition")]
		OptionFx.IFxDoubleBinaryDefinitionParams DoubleBinaryDefinition { get; }
		[ObjectOptionalParam("forwardStartDefinition")]
		OptionFx.IFxForwardStartDefinitionParams ForwardStartDefinition { get; }

		/// <summary>
		/// Tenor and DeliveryDate are strings, and this interface fixes no format for them.
		/// </summary>
		[ObjectOptionalParam("tenor")]
		string Tenor { get; }
		[ObjectOptionalParam("deliveryDate")]
		string DeliveryDate { get; }
		[ObjectOptionalParam("notionalAmount")]
		double? NotionalAmount { get; }
		[ObjectOptionalParam("notionalCcy")]
		string NotionalCcy { get; }
		/// <summary>
		/// The builder's FxDualCurrencyDefinition takes a start date and a margin; here both sit
		/// under this single nested member.
		/// </summary>
		[ObjectOptionalParam("dualCurrencyDefinition")]
		OptionFx.IFxDualCurrencyDefinitionParams DualCurrencyDefinition { get; }

		[ClosureParam]
		object Closure { get; }
		[NativeRequestParams]
		JObject ExtendedParams { get; }
	}
}
