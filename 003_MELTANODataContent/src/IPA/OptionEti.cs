using Newtonsoft.Json.Linq;
using System;
using MELTANO.Data.Content.IPA;
using static MELTANO.Data.Content.IPA.Option;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// This is a wrapper class for "instantEquityOption" IPA eti vanilla option interface.
    /// </summary>
    public static class OptionEti
    {
        /// <summary>
        /// Create the definition of the request.
        /// </summary>
        /// <param name="instrumentCodes">Instrument Codes</param>
        /// <returns><see cref="IOptionEtiDefinition"/></returns>
        public static IOptionEtiDefinition Definition(params string[] instrumentCodes) => new OptionEtiDefinition(instrumentCodes);

        /// <summary>
        /// Create a option pricing definition.
        /// </summary>
        /// <returns><see cref="IEtiPricingDefintion"/></returns>
        public static IEtiPricingDefintion PricingDefinition() => new OptionEtiPricingDefinition();

        /// <summary>
        /// Create a barrier option definition.
        /// </summary>
        /// <param name="style">Setup barrier style</param>
        /// <param name="level">Setup barrier level</param>
        /// <returns><see cref="IEtiBarrierDefintion"/></returns>
        public static IEtiBarrierDefintion BarrierDefinition(BarrierStyle style, double level) => new OptionEtiBarrierDefinition(style, level);

        /// <summary>
        /// Create a binary option definition.
        /// </summary>
        /// <param name="type">Type of binary</param>
        /// <param name="level">Barrier level</param>
        /// <returns><see cref="IEtiBinaryDefinition"/></returns>
        public static IEtiBinaryDefinition BinaryDefinition(BinaryType type, double level) => new OptionEtiBinaryDefinition(type, level);

        /// <summary>
        /// Create a double barrier option definition.
        /// </summary>
        /// <param name="barrierUp">Barrier Info Up</param>
        /// <param name="barrierDown">Barrier Info Down</param>
        /// <returns><see cref="IEtiDoubleBarrierDefinition"/></returns>
        public static IEtiDoubleBarrierDefinition DoubleBarrierDefinition(IDoubleBarrierInfoDefinition barrierUp, IDoubleBarrierInfoDefinition barrierDown) => new OptionEtiDoubleBarrierDefinition(barrierUp, barrierDown);

        /// <summary>
        /// Create a double barrier option definition.
        /// </summary>
        /// <param name="barrierUp">Barrier Info Up</param>
        /// <param name="barrierDown">Barrier Info Down</param>
        /// <param name="barrierMode">Barrier Mode</param>
        /// <returns><see cref="IEtiDoubleBarrierDefinition"/></returns>
        public static IEtiDoubleBarrierDefinition DoubleBarrierDefinition(IDoubleBarrierInfoDefinition barrierUp, IDoubleBarrierInfoDefinition barrierDown, BarrierMode barrierMode) => new OptionEtiDoubleBarrierDefinition(barrierUp, barrierDown, barrierMode);

        /// <summary>
        /// Create a double barrier info definition.
        /// </summary>
        /// <param name="level">Level of barrier</param>
        /// <returns><see cref="IDoubleBarrierInfoDefinition"/></returns>
        public static IDoubleBarrierInfoDefinition DoubleBarrierInfoDefinition(double level) => new OptionDoubleBarrierInfoDefinition(level);

        /// <summary>
        /// Create a Cbbc definition
        /// </summary>
        /// <param name="level">Level of barrier</param>
        /// <returns><see cref="IEtiCbbcDefinition"/></returns>
        public static IEtiCbbcDefinition CbbcDefinition(double level) => new OptionEtiCbbcDefinition(level);

        /// <summary>
        /// Create an Asian definition
        /// </summary>
        /// <returns><see cref="IEtiAsianDefinition"/></returns>
        public static IEtiAsianDefinition AsianDefinition() => new OptionEtiAsianDefinition();

        /// <summary>
        /// Option Barrier Mode type
        /// </summary>
        public enum BarrierMode
        {
            /// <summary>
            /// European
            /// </summary>
            European,

            /// <summary>
            /// American
            /// </summary>
            American,

            /// <summary>
            /// Forward Start Window
            /// </summary>
            ForwardStartWindow,

            /// <summary>
            /// Early End Window
            /// </summary>
            EarlyEndWindow
        }

        /// <summary>
        /// Option Barrier Type
        /// </summary>
        public enum BarrierStyle
        {
            /// <summary>
            /// None
            /// </summary>
            None,

            /// <summary>
            /// American
            /// </summary>
            American,

            /// <summary>
            /// European
            /// </summary>
            European
        }

        /// <summary>
        /// Binary Type
        /// </summary>
        public enum BinaryType
        {
            /// <summary>
            /// OneTouch
            /// </summary>
            OneTouch,

            /// <summary>
            /// NoTouch
            /// </summary>
            NoTouch,

            /// <summary>
            /// Digital
            /// </summary>
            Digital
        }

        /// <summary>
        /// Indicates the way to calculate the underlying's spot reference price.
        /// </summary>
        public enum DividendType
        {
            /// <summary>
            /// No dividend.
            /// </summary>
            None,

            /// <summary>
            /// One or multiple cash amount payment(s) and one or multiple ex-dividend day(s)
            ///  specified in the dividendSchedule parameter.
            /// </summary>
            ForecastTable,

            /// <summary>
            /// continuous dividend yield based on historical dividend yield ( = dividend
            /// yield 12M average) updated with Ernst & Young quantitative model. Underlying
            /// does not pay dividend in E&Y dividend model.
            /// </summary>
            HistoricalYield,

            /// <summary>
            /// Continuous dividend yield based on forecast dividend yield ( = dividend
            /// yield 12M forward) updated with Ernst & Young quantitative model.
            /// </summary>
            ForecastYield,

            /// <summary>
            /// Continuous dividend yield based on implied dividend yield on the instrument.
            /// </summary>
            ImpliedYield,

            /// <summary>
            /// One or multiple cash amount payment(s) and one or multiple ex-dividend day(s)
            ///  specified in the dividendSchedule parameter that were derived from market quotes.
            /// </summary>
            ImpliedTable
        }

        /// <summary>
        /// Identifies the choice of exercise type ('B' or 'E')
        /// </summary>
        public enum ExerciseStyle
        {
            /// <summary>
            /// Euro
            /// </summary>
            Euro,

            /// <summary>
            /// Amer
            /// </summary>
            Amer
        }

        /// <summary>
        /// PricingModelType
        /// </summary>
        public enum PricingModelType
        {
            /// <summary>
            /// Black Scholes
            /// </summary>
            BlackScholes,

            /// <summary>
            /// Whaley
            /// </summary>
            Whaley,

            /// <summary>
            /// Binomial
            /// </summary>
            Binomial,

            /// <summary>
            /// Trinomial
            /// </summary>
            Trinomial
        }

        /// <summary>
        /// Method used for computing the volatility that is applied in the option pricing model.
        /// </summary>
        public enum VolatilityType
        {
            /// <summary>
            /// Implied volatility.
            /// </summary>
            Implied,

            /// <summary>
            /// SVI surface.
            /// </summary>
            SVISurface
        }

        /// <summary>
        /// Price side
        /// </summary>
        public enum PriceSide
        {
            /// <summary>
            /// Bid
            /// </summary>
            Bid,

            /// <summary>
            /// Ask
            /// </summary>
            Ask,

            /// <summary>
            /// Mid
            /// </summary>
            Mid,

            /// <summary>
            /// Last
            /// </summary>
            Last,
        }

        /// <summary>
        /// An options provides a user the right but not the obligation to buy or sell a security (the underlying) at an agreed-upon price. This definition is implemented for Options that have no barrier, are not binary nor Asian.
        /// Prerequisite:
        ///   - You should have read the Price evolution , Option fundamentals , Vanilla Option economic terms tutorials.
        ///   - You should have read the Getting started with Python and the Eikon Data API Quickstart tutorial.
        /// Requirements: You need a Data licence to use that endpoint.
        /// </summary>
        public interface IEtiAsianDefinitionParams
        {
            /// <summary>
            /// Level of the realized average value of the underlying asset. This is applicable for asian options in the case where part of the averaging has already taken place. Leave blank if no averaging has taken place yet.
            /// </summary>
            double? AverageSoFar { get; }

            /// <summary>
            /// Defintion of how the average should be calculated (e.g. using arithmetic sum of observations).
            /// </summary>
            AvgType? AverageType { get; }

            /// <summary>
            /// The holiday calendar that is used for fixing dates of the asian option.
            /// </summary>
            string FixingCalendar { get; }

            /// <summary>
            /// Indicates the frequency of fixing dates used for the averaging calculations. Fixing dates are determined within the start and (optionally) end date.
            /// </summary>
            FixingFrequency? FixingFrequency { get; }

            /// <summary>
            /// Start date for the fixing period, which indicates the the date from which the underlying's average is calculated.
            /// </summary>
            string FixingStartDate { get; }

            /// <summary>
            /// End date for the fixing period, which indicates the last date for which the average is calculated (should be on or before the option's expiry). Leave blank to carry out fixings until at maturity.
            /// </summary>
            string FixingEndDate { get; }

            /// <summary>
            /// Indicates whether holidays (according to the holiday calendar) are counted as business days. True if holidays are counted as business days, false if they are counted as weekends (and ignored).
            /// </summary>
            bool? IncludeHolidays { get; }

            /// <summary>
            /// Indicates whether weekends should be counted as business days. True if weekends are counted as business days, false if they are ignored.
            /// </summary>
            bool? IncludeWeekends { get; }
        }

        /// <summary>
        /// An options provides a user the right but not the obligation to buy or sell a security (the underlying) at an agreed-upon price. This definition is implemented for Options that have no barrier, are not binary nor Asian.
        /// Prerequisite:
        ///   - You should have read the Price evolution , Option fundamentals , Vanilla Option economic terms tutorials.
        ///   - You should have read the Getting started with Python and the Eikon Data API Quickstart tutorial.
        /// Requirements: You need a Data licence to use that endpoint.
        /// </summary>
        public interface IEtiAsianDefinition
        {
            /// <summary>
            /// Level of the realized average value of the underlying asset. This is applicable for asian options in the case where part of the averaging has already taken place. Leave blank if no averaging has taken place yet.
            /// </summary>
            /// <param name="average">Level of the realized average value of the underlying asset.</param>
            /// <returns></returns>
            IEtiAsianDefinition AverageSoFar(double average);

            /// <summary>
            /// Defintion of how the average should be calculated (e.g. using arithmetic sum of observations).
            /// </summary>
            /// <param name="type">Setup AverageType</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition AverageType(AvgType type);

            /// <summary>
            /// The holiday calendar that is used for fixing dates of the asian option.
            /// </summary>
            /// <param name="calendar">Setup holiday calendar</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition FixingCalendar(string calendar);

            /// <summary>
            /// Indicates the frequency of fixing dates used for the averaging calculations. Fixing dates are determined within the start and (optionally) end date.
            /// </summary>
            /// <param name="frequency">Setup fixing frequency</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition FixingFrequency(FixingFrequency frequency);

            /// <summary>
            /// Start date for the fixing period, which indicates the the date from which the underlying's average is calculated.
            /// </summary>
            /// <param name="date">Setup fixing Start Date</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition FixingStartDate(DateTime date);

            /// <summary>
            /// Start date for the fixing period, which indicates the the date from which the underlying's average is calculated.
            /// </summary>
            /// <param name="date">Setup fixing Start Date</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition FixingStartDate(string date);

            /// <summary>
            /// End date for the fixing period, which indicates the last date for which the average is calculated (should be on or before the option's expiry). Leave blank to carry out fixings until at maturity.
            /// </summary>
            /// <param name="date">Setup Fixing End Date</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition FixingEndDate(DateTime date);

            /// <summary>
            /// End date for the fixing period, which indicates the last date for which the average is calculated (should be on or before the option's expiry). Leave blank to carry out fixings until at maturity.
            /// </summary>
            /// <param name="date">Setup Fixing End Date</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition FixingEndDate(string date);

            /// <summary>
            /// Indicates whether holidays (according to the holiday calendar) are counted as business days. True if holidays are counted as business days, false if they are counted as weekends (and ignored).
            /// </summary>
            /// <param name="include">include holidays as business days</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition IncludeHolidays(bool include);

            /// <summary>
            /// Indicates whether weekends should be counted as business days. True if weekends are counted as business days, false if they are ignored.
            /// </summary>
            /// <param name="include">incluse weekends as business days</param>
            /// <returns><see cref="IEtiAsianDefinition"/></returns>
            IEtiAsianDefinition IncludeWeekends(bool include);

            /// <summary>
            /// Definition parameters.
            /// See <see cref="IEtiAsianDefinitionParams" /> for more information.
            /// </summary>
            IEtiAsianDefinitionParams Properties { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiBarrierDefinitionParams
        {
            /// <summary>
            /// The type of corridor search method to be used
            /// </summary>
            BarrierStyle BarrierStyle { get; }

            /// <summary>
            /// The position of the barrier relative to the underlying asset, i.e. if the barrier is positioned above
            /// (up) or below (down) the current level of the underlying asset.
            /// </summary>
            UpOrDown? UpOrDown { get; }

            /// <summary>
            /// The level of the barrier in case of a single barrier, i.e. in case the barrier is a regular barrier.
            /// </summary>
            double Level { get; }

            /// <summary>
            /// Indicates whether the barrier is an Out barrier or an In barrier.
            /// </summary>
            InOrOut? InOrOut { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiBarrierDefintion
        {
            /// <summary>
            /// The position of the barrier relative to the underlying asset, i.e. if the barrier is positioned above
            /// (up) or below (down) the current level of the underlying asset.
            /// </summary>
            /// <param name="upOrDown">UpOrDown</param>
            /// <returns><see cref="IEtiBarrierDefintion"/></returns>
            IEtiBarrierDefintion UpOrDown(UpOrDown upOrDown);

            /// <summary>
            /// Indicates whether the barrier is an Out barrier or an In barrier.
            /// </summary>
            /// <param name="inOrOut">InOrOut</param>
            /// <returns><see cref="IEtiBarrierDefintion"/></returns>
            IEtiBarrierDefintion InOrOut(InOrOut inOrOut);

            /// <summary>
            /// Definition parameters.
            /// See <see cref="IEtiBarrierDefinitionParams" /> for more information.
            /// </summary>
            IEtiBarrierDefinitionParams Properties { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiBinaryDefinitionParams
        {
            /// <summary>
            /// The position of the barrier relative to the underlying asset, i.e. if the barrier is positioned above
            /// (up) or below (down) the current level of the underlying asset.
            /// </summary>
            BinaryType BinaryType { get; }

            /// <summary>
            /// The level of the barrier in case of a single barrier, i.e. in case the barrier is a regular barrier.
            /// </summary>
            double Level { get; }

            /// <summary>
            /// The position of the barrier relative to the underlying asset, i.e. if the barrier is positioned above
            /// (up) or below (down) the current level of the underlying asset.
            /// </summary>
            UpOrDown? UpOrDown { get; }

            /// <summary>
            /// The notional amount of cash that is paid if the barrier is hit.
            /// </summary>
            double? NotionalAmount { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiBinaryDefinition
        {
            /// <summary>
            /// The position of the barrier relative to the underlying asset, i.e. if the barrier is positioned above
            /// (up) or below (down) the current level of the underlying asset.
            /// </summary>
            /// <param name="upOrDown">UpOrDown</param>
            /// <returns><see cref="IEtiBinaryDefinition"/></returns>
            IEtiBinaryDefinition UpOrDown(UpOrDown upOrDown);

            /// <summary>
            /// The notional amount of cash that is paid if the barrier is hit.
            /// </summary>
            /// <param name="amount">The notional amount of cash</param>
            /// <returns><see cref="IEtiBinaryDefinition"/></returns>
            IEtiBinaryDefinition NotionalAmount(double amount);

            /// <summary>
            /// Definition parameters.
            /// See <see cref="IEtiBinaryDefinitionParams" /> for more information.
            /// </summary>
            IEtiBinaryDefinitionParams Properties { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiCbbcDefinitionParams
        {
            /// <summary>
            /// The level of the barrier.
            /// </summary>
            double Level { get; }

            /// <summary>
            /// The value used to convert the option price to the warrant price.
            /// </summary>
            double? ConversionRatio { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiCbbcDefinition
        {
            /// <summary>
            /// The value used to convert the option price to the warrant price.
            /// </summary>
            /// <param name="ratio">Conversion Ratio</param>
            /// <returns><see cref="IEtiCbbcDefinition"/></returns>
            IEtiCbbcDefinition ConversionRatio(double ratio);

            /// <summary>
            /// Definition parameters.
            /// See <see cref="IEtiCbbcDefinitionParams" /> for more information.
            /// </summary>
            IEtiCbbcDefinitionParams Properties { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiDoubleBarrierDefinitionParams
        {
            /// <summary>
            /// The type of the corridor search method.   
            /// </summary>
            BarrierMode? BarrierMode { get; }

            /// <summary>
            /// The higher barrier in case of a double barrier, i.e. in case the barrier consists of two ´separate´ barriers.
            /// </summary>
            IDoubleBarrierInfoDefinition BarrierUp { get; }

            /// <summary>
            /// The lower barrier in case of a double barrier, i.e. in case the barrier consists of two ´separate´ barriers.
            /// </summary>
            IDoubleBarrierInfoDefinition BarrierDown { get; }

            /// <summary>
            /// Flag that changes the nature of the barrier. 
            /// If this flag is False, payment will be made when the underlying breaks a barrier at any time.
            /// If this flag is True, payment will be made when the underlying does not break the barrier at any time.
            /// </summary>
            InOrOut? InOrOut { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiDoubleBarrierDefinition
        {


            /// <summary>
            /// Flag that changes the nature of the barrier. 
            /// If this flag is False, payment will be made when the underlying breaks a barrier at any time.
            /// If this flag is True, payment will be made when the underlying does not break the barrier at any time.
            /// </summary>
            /// <param name="inOrOut">InOrOut</param>
            /// <returns><see cref="IEtiDoubleBarrierDefinition"/></returns>
            IEtiDoubleBarrierDefinition InOrOut(InOrOut inOrOut);

            /// <summary>
            /// Definition parameters.
            /// See <see cref="IEtiDoubleBarrierDefinitionParams" /> for more information.
            /// </summary>
            IEtiDoubleBarrierDefinitionParams Properties { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiPricingDefinitionParams
        {
            /// <summary>
            /// The date on which the analytics are calculated.
            /// </summary>
            string ValuationDate { get; }

            /// <summary>
            /// The date on which the market data is recorded.
            /// Market data are recorded at the close of the trading day, before the valuation date.
            /// The market data date is set by default to one day before the ValuationDate.
            /// If the value sent in input is below the option initDate, the Initial Option date will be used.
            /// </summary>
            string MarketDataDate { get; }

            /// <summary>
            /// The currency used in the reporting of the calculated analytics.
            /// </summary>
            string ReportCcy { get; }

            /// <summary>
            /// The market value of the derivatives contract in the report currency.
            /// Required for this analytics to be calculated: 
            /// Instant Profit and Loss, 
            /// Leverage, 
            /// implied vol of the option price based on current underlying price
            /// </summary>
            double? MarketValueInDealCcy { get; }

            /// <summary>
            /// The pricing model used to calculate the analytics.
            /// Whaley applies only to American option. Binomial and Trinomial apply only to American or Bermudan Asian option and non-Asian option if there are discrete dividends
            /// By default the PricingModelType depends on the contract style:
            /// 
              /// - Cbbc: default is Black Scholes (equivalent to Merton 1973)
              /// - Asian: default depend on ExerciseStyle (Euro: Curran, Amer: Barone-Adesi Whaley)
              /// - Barrier and Digital: Black Scholes (equivalent to Merton 1973)
              /// - Vanilla: default depend on ExerciseStyle (Euro: Black Scholes (equivalent to Merton 1973), Amer: Barone-Adesi Whaley)
            /// </summary>
            /// <returns><see cref="PricingModelType"/></returns>
            PricingModelType? PricingModelType { get; }

            /// <summary>
            /// The type of method used to compute the dividends of the underlying asset: 
            /// ForecastTable - discrete dividends based on the forecast dividends audited by Ernst & Young
            /// ForecastYield - continuous dividend yield based on the forecast dividend yield audited by Ernst & Young
            /// HistoricalYield - continuous dividend yield based on the dividend yield 12M average audited by Ernst & Young
            /// ImpliedTable - discrete dividends based on the dividend value calculated by analytics based on spot and forward market value available
            /// ImpliedYield - continuous dividend yield based on the dividend yield ( = dividend yield (futures method) of the instrument)
            /// None - no dividend
            /// By default, the DividendType depends on the asset class and the quality of the equity dividend forecast
            /// </summary>
            DividendType? DividendType { get; }

            /// <summary>
            /// The underlying dividend yield in percentage.
            /// This field is mandatory when DividendType is Custom (else it is ignored). 
            /// </summary>
            double? DividendYieldPercent { get; }

            /// <summary>
            /// The underlying dynamic volatility value ranging from 0 to 10000 percent.
            /// This field is mandatory when VolatilityType is Custom (else it is ignored). 
            /// </summary>
            double? VolatilityPercent { get; }

            /// <summary>
            /// The underlying interest rate value in percentage.
            /// This field is mandatory when RiskFreeRateType is Custom (else it is ignored). 
            /// </summary>
            double? RiskFreeRatePercent { get; }

            /// <summary>
            /// The underlying price in percentage.
            /// This field is mandatory when UnderlyingPriceType is Custom (else it is ignored). 
            /// </summary>
            double? UnderlyingPrice { get; }

            /// <summary>
            /// Type of the volatility input parameters required for the pricing analytics: 
            /// Implied -It is called ‘implied volatility’ as it is the volatility value that needs to be input into a pricing model in order to make its price converge with the actual market price.
            /// SVI Surface - It is a ‘smile volatility surface calculated using Surface Volatility Invariant (SVI) and Scaled Total Variance (STV) methods
            /// By default, this parameter will be calculated by IPA depending on whether it is possible based on the following inputs
            /// Option price side and timestamp
            /// Underlying price side and timestamp
            /// Dividend type, dividend yield and dividend schedule
            /// Risk free rate
            /// </summary>
            VolatilityType? VolatilityType { get; }


            /// <summary>
            /// Date and time when the valuation will be performed. 
            /// </summary>
            OptionSelection? OptionTimeStamp { get; }

            /// <summary>
            /// Specifies one or more pieces of instrument specific data required for pricing  the instrument.
            /// </summary>
            PriceSide? OptionPriceSide { get; }


            /// <summary>
            /// Any precise date and time timestamp or keyword can be input for underlying asset market data timestamp.
            /// In the case of keyword, OPRA Close uses OPRA Close Price snapshot, MarketClose uses MarketClose snapshot, Open uses Open snapshot and DefaultInstrumentValues uses the instrument specific data for market value .
            /// </summary>
            PriceSide? UnderlyingPriceSide { get; }

            /// <summary>
            /// Date and time selection indicating which snapshot data to be used for the underlying market price. 
            /// </summary>
            OptionSelection? UnderlyingTimeStamp { get; }
        }

        /// <summary>
        /// This portfolio defines the request to price vanilla option contract. using ETI API.
        /// </summary>
        public interface IEtiPricingDefintion : IPricingParameters
        {
            /// <summary>
            /// The date on which the analytics are calculated.
            /// </summary>
            /// <param name="date">Valuation Date</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion ValuationDate(DateTime date);

            /// <summary>
            /// The date on which the analytics are calculated.
            /// </summary>
            /// <param name="date">Valuation Date</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion ValuationDate(string date);

            /// <summary>
            /// The date on which the analytics are calculated.
            /// </summary>
            /// <param name="date">Valuation Date</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion MarketDataDate(DateTime date);

            /// <summary>
            /// The date on which the analytics are calculated.
            /// </summary>
            /// <param name="date">Valuation Date</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion MarketDataDate(string date);

            /// <summary>
            /// The currency used in the reporting of the calculated analytics.
            /// </summary>
            /// <param name="value">Report Currency</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion ReportCcy(string value);

            /// <summary>
            /// The market value of the derivatives contract in the report currency.
            /// Required for this analytics to be calculated : Instant Profit and Loss, Leverage.
            /// </summary>
            /// <param name="value">Market Value In Deal Ccy</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion MarketValueInDealCcy(double value);

            /// <summary>
            /// The pricing model used to calculate the analytics.
            /// Whaley applies only to American option. Binomial and Trinomial apply only to American or Bermudan Asian option and non-Asian option if there are discrete dividends
            /// By default the PricingModelType depends on the contract style:
              /// - Cbbc: default is Black Scholes (equivalent to Merton 1973)
              /// - Asian: default depend on ExerciseStyle (Euro: Curran, Amer: Barone-Adesi Whaley)
              /// - Barrier and Digital: Black Scholes (equivalent to Merton 1973)
              /// - Vanilla: default depend on ExerciseStyle (Euro: Black Scholes (equivalent to Merton 1973), Amer: Barone-Adesi Whaley)
            /// </summary>
            /// <param name="type">Pricing Model Type</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion PricingModelType(PricingModelType type);

            /// <summary>
            /// The type of method used to compute the dividends of the underlying asset: 
            /// ForecastTable - discrete dividends based on the forecast dividends audited by Ernst & Young
            /// ForecastYield - continuous dividend yield based on the forecast dividend yield audited by Ernst & Young
            /// HistoricalYield - continuous dividend yield based on the dividend yield 12M average audited by Ernst & Young
            /// ImpliedTable - discrete dividends based on the dividend value calculated by analytics based on spot and forward market value available
            /// ImpliedYield - continuous dividend yield based on the dividend yield ( = dividend yield (futures method) of the instrument)
            /// None - no dividend
            /// By default, the DividendType depends on the asset class and the quality of the equity dividend forecast
            /// </summary>
            /// <param name="type">Dividend Type</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion DividendType(DividendType type);

            /// <summary>
            /// The underlying dividend yield in percentage.
            /// </summary>
            /// <param name="dividend">Dividend Yield Percent</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion DividendYieldPercent(double dividend);

    
            /// <summary>
            /// The underlying dynamic volatility value ranging from 0 to 10000 percent.
            /// </summary>
            /// <param name="volatility">Volatility Percent</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion VolatilityPercent(double volatility);

            /// <summary>
            /// The underlying interest rate value in percentage.
            /// </summary>
            /// <param name="rate">Risk Free Rate Percent</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion RiskFreeRatePercent(double rate);

            /// <summary>
            /// The underlying price in percentage.
            /// </summary>
            /// <param name="price">UnderlyingPrice</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion UnderlyingPrice(double price);

            /// <summary>
            /// Type of the volatility input parameters required for the pricing analytics: 
            /// </summary>
            /// <param name="type">Volatility Type</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion VolatilityType(VolatilityType type);

            /// <summary>
            /// Precise date and time selection indicating which option price side data to be used . The format is the standard javascript format (example : '2019-04-01T09:00:00.000Z'): 
            /// </summary>
            /// <param name="type">Option Price Side</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion OptionPriceSide(PriceSide type);

            /// <summary>
            /// Date and time selection indicating which snapshot data to be used for the underlying option price. 
            /// </summary>
            /// <param name="selection">OptionSelection</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion OptionTimeStamp(OptionSelection selection);

            /// <summary>
            /// Precise date and time selection indicating which underlying price side data to be used . The format is the standard javascript format (example : '2019-04-01T09:00:00.000Z'): 
            /// </summary>
            /// <param name="type">Underlying Price Side</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion UnderlyingPriceSide(PriceSide type);

            /// <summary>
            /// Date and time selection indicating which snapshot data to be used for the underlying asset market price. 
            /// </summary>
            /// <param name="selection">OptionSelection</param>
            /// <returns><see cref="IEtiPricingDefintion"/></returns>
            IEtiPricingDefintion UnderlyingTimeStamp(OptionSelection selection);

            /// <summary>
            /// Definition parameters.
            /// See <see cref="IEtiPricingDefinitionParams" /> for more information.
            /// </summary>
            IEtiPricingDefinitionParams Properties { get; }
        }
    }
}
