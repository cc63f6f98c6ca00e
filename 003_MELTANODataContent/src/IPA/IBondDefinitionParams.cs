/*
 * Describes the read-only inputs of a bond pricing request: what identifies the instrument, a
 * nested pricing definition, the bond's terms and payment schedule, an amortization list, a caller
 * closure and a raw JSON object. Each property has getters only and carries an attribute with a
 * key name. The key names are camelCase, except for Fields and Outputs, which are capitalised.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.IPA
{
    public interface IBondDefinitionParams
    {
        /// <summary>
        /// The first four members carry OptionalParam and the bond terms below carry
        /// ObjectOptionalParam, so any code that reads these attributes finds the properties in two
        /// groups.
        /// </summary>
        [OptionalParam("Fields")]
        string[] Fields { get; }
        [OptionalParam("Outputs")]
        FinancialContracts.Output[] Outputs { get; }
        [OptionalParam("instrumentTag")]
        string InstrumentTag { get; }
        [OptionalParam("instrumentCode")]
        string InstrumentCode { get; }

        [ObjectOptionalParam("pricingDefinition")]
        Bond.IPricingRequestParams PricingDefinition { get; }

        /// <summary>
        /// The value-type terms are nullable, so an unset term (null) stays separate from a real
        /// value: NotionalAmount null is not the same as NotionalAmount 0, and a null Direction is
        /// not the enum's first member.
        /// </summary>
        [ObjectOptionalParam("direction")]
        Bond.Direction? Direction { get; }
        [ObjectOptionalParam("notionalAmount")]
        double? NotionalAmount { get; }
        [ObjectOptionalParam("fixedRatePercent")]
        double? FixedRatePercent { get; }
        /// <summary>
        /// Dates are plain strings, and this interface fixes no format for them.
        /// </summary>
        [ObjectOptionalParam("issueDate")]
        string IssueDate { get; }
        [ObjectOptionalParam("endDate")]
        string EndDate { get; }
        [ObjectOptionalParam("notionalCcy")]
        string NotionalCcy { get; }
        [ObjectOptionalParam("indexFixingLag")]
        int? IndexFixingLag { get; }
        [ObjectOptionalParam("indexCompoundingMethod")]
        Bond.CompoundingMethod? IndexCompoundingMethod { get; }
        [ObjectOptionalParam("indexFixingRic")]
        string IndexFixingRic { get; }
        [ObjectOptionalParam("indexResetFrequency")]
        Bond.IndexFrequency? IndexResetFrequency { get; }
        [ObjectOptionalParam("interestType")]
        Bond.InterestType? InterestType { get; }
        /// <summary>
        /// A bool? has three states: null (not given), false and true.
        /// </summary>
        [ObjectOptionalParam("isPerpetual")]
        bool? IsPerpetual { get; }
        [ObjectOptionalParam("spreadBp")]
        double? SpreadBp { get; }
        [ObjectOptionalParam("stubRule")]
        Bond.StubRules? StubRule { get; }
        [ObjectOptionalParam("template")]
        string Template { get; }
        [ObjectOptionalParam("firstAccrualDate")]
        string FirstAccrualDate { get; }
        [ObjectOptionalParam("firstRegularPaymentDate")]
        string FirstRegularPaymentDate { get; }
        [ObjectOptionalParam("lastRegularPaymentDate")]
        string LastRegularPaymentDate { get; }
        [ObjectOptionalParam("interestPaymentDelay")]
        int? InterestPaymentDelay { get; }

        [ObjectOptionalParam("interestPaymentFrequency")]
        Bond.IndexFrequency? InterestPaymentFrequency { get; }
        [ObjectOptionalParam("interestCalculationMethod")]
        Bond.DayCountMethods? InterestCalculationMethod { get; }
        [ObjectOptionalParam("adjustInterestToPaymentDate")]
        Bond.Adjustment? AdjustInterestToPaymentDate { get; }
        [ObjectOptionalParam("accruedCalculationMethod")]
        Bond.DayCountMethods? AccruedCalculationMethod { get; }
        [ObjectOptionalParam("paymentBusinessDayConvention")]
        Bond.BusinessDayMethods? PaymentBusinessDayConvention { get; }
        [ObjectOptionalParam("paymentBusinessDays")]
        string PaymentBusinessDays { get; }
        [ObjectOptionalParam("paymentRollConvention")]
        Bond.DateRolling? PaymentRollConvention { get; }

        /// <summary>
        /// A null array leaves the schedule unset, while an empty array is a separate, non-null
        /// value.
        /// </summary>
        [ObjectOptionalParam("amortizationSchedule")]
        Bond.IAmortizationItemDefinition[] AmortizationSchedule { get; }
        /// <summary>
        /// Closure is typed as object and carries a ClosureParam marker instead of a key name.
        /// </summary>
        [ClosureParam]
        object Closure { get; }
        /// <summary>
        /// ExtendedParams is a JObject marked NativeRequestParams, with no key name, unlike the
        /// named terms above.
        /// </summary>
        [NativeRequestParams]
        JObject ExtendedParams { get; }
    }
}
