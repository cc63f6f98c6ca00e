using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Content.Data;
using static MELTANO.Data.Content.IPA.Bond;
using static MELTANO.Data.Content.IPA.FinancialContracts;
using MELTANO.Data.Content.Warning;

namespace MELTANO.Data.Content.IPA
{
	/// <summary>
	/// Defines the set of parameters that describe how the request will be submitted.
	/// </summary>
	public interface IBondDefinition : IFinancialAssetType
	{
		/// <summary>
		/// The bond instrument code (ISIN) of the Bond.
		/// </summary>
		/// <param name="code">The bond instrument code (ISIN) of the Bond.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition InstrumentCode(string code);

		/// <summary>
		/// The identifier of the Bond Instrument.
		/// </summary>
		/// <param name="tag">The identifier of the Bond Instrument.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition InstrumentTag(string tag);

		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition Fields(params String[] fields);				

		/// <summary>
		/// Sets the desired fields one would like returned.
		/// </summary>
		/// <param name="fields">Fields will be mapped to their IDN code and those codes sent over the request.</param>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition Fields(IEnumerable<String> fields);
		

		/// <summary>
		/// Specifies what outputs should be returned by the pricing analytics.
		/// </summary>
		/// <param name="outputs"> <see cref="FinancialContracts.Output"/>.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition Outputs(params Output[] outputs);

		/// <summary>
		/// Specifies what outputs should be returned by the pricing analytics.
		/// </summary>
		/// <param name="outputs"> <see cref="FinancialContracts.Output"/>.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition Outputs(IEnumerable<Output> outputs);

		/// <summary>
		/// A group of parameters which are used to setup financial model.
		/// </summary>
		/// <param name="pricing"><see cref="IPricingDefinition" /></param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition PricingParams(IPricingDefinition pricing);

		/// <summary>
		/// Whether you are the payer or receiver on the FIXED leg of the bond cashflow. If payer, the coupon is positive for the cashflow calculation. If receiver, the coupon is negative. For FRNs the sign applies to the spread, for fixed coupons to the coupon rate.
		/// </summary>
		/// <returns><see cref="IBondDefinition" />.</returns>
		[Deprecated("PayerReceiver will be replaced by Direction.Buy/Direction.Sell in future.")]
		IBondDefinition Direction(Direction direction);

		/// <summary>
		/// The nominal principal at maturity. This must be in the same currency as the bond. 
		/// </summary>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition NotionalAmount(double amount);

		/// <summary>
		/// The count of fixed coupon interest the bond will pay annually, a percentage of the notionalAmount (example 4.25 for 4.25%).
		/// </summary>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition FixedRatePercent(double percent);

		/// <summary>
		/// The formal issue date of the bond, but it could also represent typical settlement date of the bonds in the contributed data, on the assumption that bonds will be purchased for settlement on the day the price is observed in the market.
		/// </summary>
		/// <param name="date">The formal issue date of the bond, but it could also represent typical settlement date of the bonds in the contributed data, on the assumption that bonds will be purchased for settlement on the day the price is observed in the market.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition IssueDate(DateTime date);

		/// <summary>
		/// The formal issue date of the bond, but it could also represent typical settlement date of the bonds in the contributed data, on the assumption that bonds will be purchased for settlement on the day the price is observed in the market.
		/// Supported formats: "YYYY-MM-DD"
		/// </summary>
		/// <param name="date">The formal issue date of the bond, but it could also represent typical settlement date of the bonds in the contributed data, on the assumption that bonds will be purchased for settlement on the day the price is observed in the market.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition IssueDate(string date);


		/// <summary>
		/// The date of the last coupon cashflow - days before this and the bond is a perpetual one.
		/// </summary>
		/// <param name="date">The date of the last coupon cashflow - days before this and the bond is a perpetual one.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition EndDate(DateTime date);

		/// <summary>
		/// The date of the last coupon cashflow - days before this and the bond is a perpetual one.
		/// Supported formats: "YYYY-MM-DD"
		/// </summary>
		/// <param name="date">The date of the last coupon cashflow - days before this and the bond is a perpetual one.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition EndDate(string date);


		/// <summary>
		/// The date on which accrued interest of the bond starts. This is also known as dated date, and is the starting point for accrued interest. Not mandatory, typically used for bonds with non-periodic or irregular coupon payments, but rarely for standard fixed rate bonds.
		/// </summary>
		/// <param name="date">The date on which accrued interest of the bond starts. This is also known as dated date, and is the starting point for accrued interest. Not mandatory, typically used for bonds with non-periodic or irregular coupon payments, but rarely for standard fixed rate bonds.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition FirstAccrualeDate(DateTime date);

		/// <summary>
		/// The date on which accrued interest of the bond starts. This is also known as dated date, and is the starting point for accrued interest. Not mandatory, typically used for bonds with non-periodic or irregular coupon payments, but rarely for standard fixed rate bonds.
		/// Supported formats: "YYYY-MM-DD"
		/// </summary>
		/// <param name="date">The date on which accrued interest of the bond starts. This is also known as dated date, and is the starting point for accrued interest. Not mandatory, typically used for bonds with non-periodic or irregular coupon payments, but rarely for standard fixed rate bonds.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition FirstAccrualDate(string date);


		/// <summary>
		/// The start date of the first regular coupon cashflow - either the issue date or the end of the first irregular coupon.
		/// </summary>
		/// <param name="date">The start date of the first regular coupon cashflow - either the issue date or the end of the first irregular coupon.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition FirstRegularPaymentDate(DateTime date);

		/// <summary>
		/// The start date of the first regular coupon cashflow - either the issue date or the end of the first irregular coupon.
		/// Supported formats: "YYYY-MM-DD"
		/// </summary>
		/// <param name="date">The start date of the first regular coupon cashflow - either the issue date or the end of the first irregular coupon.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition FirstRegularPaymentDate(string date);


		/// <summary>
		/// The start date of the last regular coupon cashflow - either maturity of bond or the last of a set of final irregular coupons.
		/// </summary>
		/// <param name="date">The start date of the last regular coupon cashflow - either maturity of bond or the last of a set of final irregular coupons.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition LastRegularPaymentDate(DateTime date);

		/// <summary>
		/// The start date of the last regular coupon cashflow - either maturity of bond or the last of a set of final irregular coupons.
		/// Supported formats: "YYYY-MM-DD"
		/// </summary>
		/// <param name="date">The start date of the last regular coupon cashflow - either maturity of bond or the last of a set of final irregular coupons.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition LastRegularPaymentDate(string date);


		/// <summary>
		/// Sets the compounding method used for an index-linked bond with monthly reset frequency.
		/// </summary>
		/// <param name="method"><see cref="CompoundingMethod"/></param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition IndexCompoundingMethod(CompoundingMethod method);

		/// <summary>
		/// Sets the index fixing lag, which describes how many months compared to the accrual (or payment) period the index fixing occurs. Usually this is be 3 or 8 months.
		/// </summary>
		/// <param name="lag">the index fixing lag</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition IndexFixingLag(int lag);

		/// <summary>
		/// Sets the RIC name to use for the index values used by an inflation-linked bond. Example RICs include RXUKRPI for UK's Retail Price Index and USCPI for US's Consumer Price Index
		/// </summary>
		/// <param name="ric">The RIC name to use for the index values used by an inflation-linked bond. Example RICs include RXUKRPI for UK's Retail Price Index and USCPI for US's Consumer Price Index</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition IndexFixingRic(string ric);

		/// <summary>
		/// Sets the frequency of the index resetting for a linked bond. Usually this is the same as the payment frequency, but not necessarily.
		/// </summary>
		/// <param name="frequency">The frequency of the index resetting for a linked bond.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition IndexResetFrequency(IndexFrequency frequency);

		/// <summary>
		/// Sets the currency of the principal of the bond, predominately used for a Eurobond as their price is quoted in percentages rather than currency values. Example values are GBP, EUR and JPY. nominal principal at maturity.
		/// </summary>
		/// <param name="value">The nominal principal at maturity.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition NotionalCcy(string value);

		/// <summary>
		/// Sets the rules number to describe how the first coupon is defined in relation to the issued and first accrual dates.
		/// </summary>
		/// <param name="rules"><see cref="Bond.StubRules"/></param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition StubRule(StubRules rules);

		/// <summary>
		/// The template for the coupon payment cashflows, be they regular or irregular, which are generated according to the schedule detail of this Bond Definition.
		/// </summary>
		/// <param name="template">The template for the coupon payment cashflows, be they regular or irregular, which are generated according to the schedule detail of this Bond Definition.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition Template(string template);

		/// <summary>
		/// Sets the count of days between the end of the accrual period and the coupon payment date, used for foreign bonds with additional components such as local tax to be withheld. Previously called "Withholding tax days"
		/// </summary>
		/// <param name="delay">The count of days between the end of the accrual period and the coupon payment date, used for foreign bonds with additional components such as local tax to be withheld. Previously called "Withholding tax days"</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition InterestPaymentDelay(int delay);

		/// <summary>
		/// The frequency of the coupon and index resetting for linked bond. It is used for generating a periodic schedule. Only for regular bonds.
		/// If Schemetype = Linked  this parameter is mandatory: it determines the frequency at which the indexed index is reset and the value of the indexed coupon is established and fixed. If Schemetype = Normal, it is not taken into account.
		/// If Fixed, this parameter is ignored.
		/// </summary>
		/// <param name="frequency"><see cref="Bond.IndexFrequency"/></param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition InterestPaymentFrequency(IndexFrequency frequency);

		/// <summary>
		/// Sets the day count method defining the calculation of accrued interest on principal.
		/// </summary>
		/// <param name="value"><see cref="DayCountMethods"/>.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition InterestCalculationMethod(DayCountMethods value);

		/// <summary>
		/// Sets the business day adjustment convention used with interestPaymentFrequency to determine payment dates when the frequency results in dates on non-business days.
		/// </summary>
		/// <param name="value"><see cref="Adjustment"/>.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition AdjustInterestToPaymentDate(MELTANO.Data.Content.IPA.Bond.Adjustment value);

		/// <summary>
		/// Sets the type of interest the bonds pays it's coupons on. Typically fixed for standard bonds, but there are linked bonds which are the same as fixed except the coupon payment is indexed by a price index according to some calculations, floating for floating rate notes with coupons tied to a particular interest rate, such as 3 month USD LIBOR, etc. and Dual for special bonds that pay with different interest type
		/// </summary>
		/// <param name="type"><see cref="Bond.InterestType"/>.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition InterestType(Bond.InterestType type);

		/// <summary>
		/// Designates the Bond as a Perpetual Note: one which does not have an expiry date.
		/// </summary>
		/// <param name="value">Designates the Bond as a Perpetual Note: one which does not have an expiry date.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition IsPerpetual(bool value);

		/// <summary>
		/// The fixed spread of a floating rate note (FRN) or indexed-linked bond to apply on top of the index value.
		/// </summary>
		/// <param name="spread">The fixed spread of a floating rate note (FRN) or indexed-linked bond to apply on top of the index value.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition SpreadBp(double spread);

		/// <summary>
		/// Sets the day count method defining the calculation of accrued interest on principal.
		/// </summary>
		/// <param name="value"><see cref="DayCountMethods"/>.</param>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition AccruedCalculationMethod(DayCountMethods value);

		/// <summary>
		/// Sets the business day adjustment convention used with interestPaymentFrequency to determine payment dates when the frequency results in dates on non-business days.
		/// </summary>
		/// <param name="value"><see cref="BusinessDayMethods"/>.</param>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition PaymentBusinessDayConvention(BusinessDayMethods value);

		/// <summary>
		/// The ISO 3166 country code for the business day adjustment convention. Required for interestPaymentFrequency less than annual. If not set, no holiday calendar adjustment is used in calculation of cashflows. Can be comma-separated list.
		/// </summary>
		/// <param name="codes">Example values: US for USA, GB for United Kingdom, "US,GB,CA".</param>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition PaymentBusinessDays(string codes);

		/// <summary>
		/// The direction the payment date should be adjusted to resolve an unadjusted payment date falling on a holiday. This parameter is not applicable unless payment frequency is monthly or longer.
		/// </summary>
		/// <param name="value"><see cref="DateRolling"/>.</param>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition PaymentRollConvention(DateRolling value);

		/// <summary>
		///  The schedule for a linked bond structured amortization which changes the notional value paid as a cashflow upfront before the regular coupon value of the bond. Only for single-currency bonds.
		/// </summary>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition AmortizationSchedule(params IAmortizationItemDefinition[] items);
		
		/// <summary>
		///  The schedule for a linked bond structured amortization which changes the notional value paid as a cashflow upfront before the regular coupon value of the bond. Only for single-currency bonds.
		/// </summary>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition AmortizationSchedule(IEnumerable<IAmortizationItemDefinition> items);
		
		/// <summary>
		/// The closure to be passed back to the user's callback(s).
		/// </summary>
		/// <param name="closure">The closure</param>
		/// <returns><see cref="IBondDefinition"/>.</returns>
		IBondDefinition Closure(object closure);

		/// <summary>
		/// Enables you to add extended params if you need it.
		/// </summary>
		/// <param name="extendedParams">The <see cref="Newtonsoft.Json.Linq.JObject"/> available in <see cref="Newtonsoft.Json.Linq"/> namespace.</param>
		/// <returns><see cref="IBondDefinition" />.</returns>
		IBondDefinition ExtendedParams(Newtonsoft.Json.Linq.JObject extendedParams);

		/// <summary>
		///  Get data by bond definition with default session.
		/// </summary>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(CancellationToken cancellationToken = default);
				
		/// <summary>
		///  Get data by bond definition with specified session.
		/// </summary>
		/// <param name="session">Session to use for request.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get data by bond definition with default session.
		/// </summary>
		/// <param name="cb">The callback that can access data and definition parameters.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);


		/// <summary>
		///  Get data by bond definition with specified session.
		/// </summary>
		/// <param name="session">Session to use for request.</param>
		/// <param name="cb">The callback that can access data and definition parameters.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new IDataSetResponse GetData(ISession? session, Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);


		/// <summary>
		/// Get data by bond definition with default session.
		/// </summary>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default);

		/// <summary>
		///  Get data by bond definition with specified session.
		/// </summary>
		/// <param name="session">Session to use for request.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

		/// <summary>
		///  Get data by bond definition with default session.
		/// </summary>
		/// <param name="cb">The callback that can access data and definition parameters.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);


		/// <summary>
		///  Get data by bond definition with specified session.
		/// </summary>
		/// <param name="session">Session to use for request.</param>
		/// <param name="cb">The callback that can access data and definition parameters.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns><see cref="IDataSetResponse"/>.</returns>
		new Task<IDataSetResponse> GetDataAsync(ISession? session, Action<IDataSetResponse, IBondDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);


		/// <summary>
		/// Request parameters builded as result of IBondDefinition.
		/// </summary>
		IBondDefinitionParams Properties { get; }
	}
}
