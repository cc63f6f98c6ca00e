/*
 * Read-only view of an OptionEti definition in which each member carries an attribute with its key
 * name. Identity and output selection use OptionalParam, while option terms and nested definitions
 * use ObjectOptionalParam.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
	public interface IOptionEtiDefinitionParams
	{
		[OptionalParam("fields")]
		string[] Fields { get; }

		[OptionalParam("outputs")]
		FinancialContracts.Output[] Outputs { get; }

		[OptionalParam("instrumentTag")]
		string InstrumentTag { get; }

		[OptionalParam("instrumentCode")]
		string InstrumentCode { get; }

		/// <summary>
		/// Nullable value types keep "not set" (null) separate from real values, such as a strike
		/// of 0 or the first enum member.
		/// </summary>
		[ObjectOptionalParam("strike")]
		double? Strike { get; }

		[ObjectOptionalParam("buySell")]
		FinancialContracts.BuySell? BuySell { get; }

		[ObjectOptionalParam("callPut")]
		FinancialContracts.CallPut? CallPut { get; }

		[ObjectOptionalParam("exerciseStyle")]
		OptionEti.ExerciseStyle? ExerciseStyle { get; }

		[ObjectOptionalParam("endDate")]
		string EndDate { get; }
		[ObjectOptionalParam("underlyingInstrument")]
		string UnderlyingInstrument { get; }

		/// <summary>
		/// The nested pricing and payoff definitions appear here as their own params interfaces,
		/// not as builders.
		/// </summary>
		[ObjectOptionalParam("pricingDefinition")]
		OptionEti.IEtiPricingDefinitionParams PricingDefinition { get; }

		[ObjectOptionalParam("asianDefinition")]
		OptionEti.IEtiAsianDefinitionParams AsianDefinition { get; }

		[ObjectOptionalParam("barrierDefinition")]
		OptionEti.IEtiBarrierDefinitionParams BarrierDefinition { get; }

		[ObjectOptionalParam("doubleBarrierDefinition")]
		OptionEti.IEtiDoubleBarrierDefinitionParams DoubleBarrierDefinition { get; }

		[ObjectOptionalParam("binaryDefinition")]
		OptionEti.IEtiBinaryDefinitionParams BinaryDefinition { get; }

		[ObjectOptionalParam("cbbcDefinition")]
		OptionEti.IEtiCbbcDefinitionParams CbbcDefinition { get; }

		[ObjectOptionalParam("lotSize")]
		double? LotSize { get; }

		[ObjectOptionalParam("dealContract")]
		int? DealContract { get; }

		/// <summary>
		/// Closure and ExtendedParams carry marker attributes with no key name.
		/// </summary>
		[ClosureParam]
		object Closure { get; }

		[NativeRequestParams]
		JObject ExtendedParams { get; }
	}
}
