using System;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// Option FX chaining requests
    /// </summary>
    public static class OptionFx
    {
        /// <summary>
        /// FX option chaining definition request
        /// </summary>
        public static IOptionFxDefinition Definition()
        {
            // Each factory call returns a new, independent builder. Builders share no state, so a
            // builder reused across requests carries its earlier values along.
            return new OptionFxDefinition();
        }

        /// <summary>
        /// FX option pricing parameters definition
        /// </summary>
        public static IFxPricingDefinition PricingDefinition()
        {
            return new OptionFxPricingDefinition();
        }

        /// <summary>
        /// FX barrier option definition
        /// </summary>
        public static IFxBarrierDefinition BarrierDefinition(double level)
        {
            // The barrier level is required at construction, and it is always serialized even when
            // it is 0.
            return new OptionFxBarrierDefinition(level);
        }

        /// <summary>
        /// FX double barrier option definition
        /// </summary>
        public static IFxDoubleBarrierDefinition DoubleBarrierDefinition(Option.IDoubleBarrierInfoDefinition barrierUp, Option.IDoubleBarrierInfoDefinition barrierDown)
        {
            // Both barrier infos are required here. This overload leaves BarrierMode unset, so
            // BarrierMode is omitted from the request.
            return new OptionFxDoubleBarrierDefinition(barrierUp, barrierDown);
        }

        /// <summary>
        /// FX double barrier option definition with a barrier mode
        /// </summary>
        public static IFxDoubleBarrierDefinition DoubleBarrierDefinition(Option.IDoubleBarrierInfoDefinition barrierUp, Option.IDoubleBarrierInfoDefinition barrierDown, BarrierMode barrierMode)
        {
            // Same as the overload above, but it also fixes the barrier mode.
            return new OptionFxDoubleBarrierDefinition(barrierUp, barrierDown, barrierMode);
        }

        /// <summary>
        /// Barrier info used by a double barrier option definition
        /// </summary>
        public static Option.IDoubleBarrierInfoDefinition DoubleBarrierInfoDefinition(double level)
        {
            // Builds one side of a double barrier. The same factory serves both the up side and
            // the down side, and the caller decides which is which by argument position.
            return new OptionDoubleBarrierInfoDefinition(level);
        }

        /// <summary>
        /// FX binary option definition
        /// </summary>
        public static IFxBinaryDefinition BinaryDefinition(BinaryType binaryType, double trigger)
        {
            // The binary type and the trigger are fixed at construction. Payout settings are added
            // afterwards through the returned builder.
            return new OptionFxBinaryDefinition(binaryType, trigger);
        }

        /// <summary>
        /// FX double binary option definition
        /// </summary>
        public static IFxDoubleBinaryDefinition DoubleBinaryDefinition(DoubleBinaryType binaryType, double triggerUp, double triggerDown)
        {
            // Both triggers are required. Only their position in the call tells triggerUp apart
            // from triggerDown, so swapping the arguments swaps the barriers without any error.
            return new OptionFxDoubleBinaryDefinition(binaryType, triggerUp, triggerDown);
        }

        /// <summary>
        /// FX forward start option definition
        /// </summary>
        public static IFxForwardStartDefinition ForwardStartDefinition(string forwardStartTenor, double strikePercent)
        {
            // The tenor and the strike percent are fixed at construction. ForwardStartDate can be
            // added later through the builder.
            return new OptionFxForwardStartDefinition(forwardStartTenor, strikePercent);
        }

        /// <summary>
        /// Bid, ask and mid values definition
        /// </summary>
        public static IBidAskMid BidAskMidDefinition()
        {
            // Returns an empty quote. Bid, ask and mid can each be set independently, and any
            // subset is allowed.
            return new OptionFxBidAskMid();
        }

        /// <summary>
        /// FX option type of the barrier option
        /// </summary>
        public enum BarrierMode
        {
            /// <summary>
            /// Specifies European barrier option type
            /// </summary>
            European,

            /// <summary>
            /// Specifies American barrier option type
            /// </summary>
            American,

            /// <summary>
            /// Specifies Forward start window barrier option type
            /// </summary>
            ForwardStartWindow,

            /// <summary>
            /// Specifies early End window barrier option type
            /// </summary>
            EarlyEndWindow
        }

        /// <summary>
        /// Binary type option request.
        /// </summary>
        public enum BinaryType

        {
            /// <summary>
            /// Specifies one-touch, the payout of the option will be paid on the expiry date in case there is a spot price touching of a predefined level during the lifetime of the option.
            /// </summary>
            OneTouch,

            /// <summary>
            /// Specifies immediate one-touch: the payout of the option will be paid as soon as there is a spot price touching of the predefined level during option’s lifetime.
            /// </summary>
            OneTouchImmediate,

            /// <summary>
            /// Specifies deferred one-touch: the payout of the option will be paid on the expiry date in case there is a spot price touching of the predefined level during option’s lifetime.
            /// </summary>
            OneTouchDeferred,

            /// <summary>
            /// Specifies no-touch, the payout of the option will be paid on the expiry date in case the spot price of the underlying doesn't touch the predefined level.
            /// </summary>
            NoTouch,

            /// <summary>
            /// Specifies digital, the payout of the option will be paid on the expiry date in case the spot price at expiry date is greater than the level in case of a call option or less than level in case of a put option.
            /// </summary>
            Digital
        }

        /// <summary>
        /// FX Option cutoff time zone
        /// </summary>
        public enum CutoffTimeZone
        {
            /// <summary>
            /// Specifies cut-off time zone is BJS
            /// </summary>
            BJS,
            /// <summary>
            /// Specifies cut-off time zone is BKK
            /// </summary>
            BKK,
            /// <summary>
            /// Specifies cut-off time zone is BOM
            /// </summary>
            BOM,
            /// <summary>
            /// Specifies cut-off time zone is BUD
            /// </summary>
            BUD,
            /// <summary>
            /// Specifies cut-off time zone is FFT
            /// </summary>
            FFT,
            /// <summary>
            /// Specifies cut-off time zone is HKG
            /// </summary>
            HKG,
            /// <summary>
            /// Specifies cut-off time zone is KUL
            /// </summary>
            KUL,
            /// <summary>
            /// Specifies cut-off time zone is LON
            /// </summary>
            LON,
            /// <summary>
            /// Specifies cut-off time zone is MNL
            /// </summary>
            MNL,
            /// <summary>
            /// Specifies cut-off time zone is NYC
            /// </summary>
            NYC,
            /// <summary>
            /// Specifies cut-off time zone is SAO
            /// </summary>
            SAO,
            /// <summary>
            /// Specifies cut-off time zone is SEL
            /// </summary>
            SEL,
            /// <summary>
            /// Specifies cut-off time zone is SIN
            /// </summary>
            SIN,
            /// <summary>
            /// Specifies cut-off time zone is TPE
            /// </summary>
            TPE,
            /// <summary>
            /// Specifies cut-off time zone is TOK
            /// </summary>
            TOK,
            /// <summary>
            /// Specifies cut-off time zone is WAW
            /// </summary>
            WAW,
            /// <summary>
            /// Specifies cut-off time zone is GMT
            /// </summary>
            GMT,
        }

        /// <summary>
        /// FX Option request dividend type
        /// </summary>
        public enum DividendType
        {
            /// <summary>
            /// Specifies there will be no dividend.
            /// </summary>
            None,

            /// <summary>
            /// Specifies the dividend forecast table will be used starting from the valuation date to option expiry.
            /// </summary>
            ForecastTable,

            /// <summary>
            /// Specifies the dividend yield will be derived from historical data.
            /// </summary>
            HistoricalYield,

            /// <summary>
            /// Specifies the dividend yield will be derived from forecast data.
            /// </summary>
            ForecastYield,

            /// <summary>
            /// Specifies the value of the contract will be passed as the initial value and the option implied dividend yield will be calculated.
            /// </summary>
            ImpliedYield,

            /// <summary>
            /// Specifies the option implied dividend table will be calculated using the market price of the option.
            /// </summary>
            ImpliedTable,
        }

        /// <summary>
        /// Double binary type option request.
        /// </summary>
        public enum DoubleBinaryType
        {
            /// <summary>
            ///  Specifies that the payout of the option will be paid on the expiry date in case the spot price doesn’t touch either barrier during the lifetime of the option.
            /// </summary>
            DoubleNoTouch
        }

        /// <summary>
        /// Exercise Style type
        /// </summary>
        public enum ExerciseStyle
        {
            /// <summary>
            /// Specifies European option exercise type
            /// </summary>
            Euro,

            /// <summary>
            /// Specifies American option exercise type
            /// </summary>
            Amer,

            /// <summary>
            /// Specifies Bermuda option exercise type
            /// </summary>
            BERM
        }

        /// <summary>
        /// Specifies bid, ask and mid values
        /// </summary>
        public interface IBidAskMid
        {
            IBidAskMid Bid(double value);

            IBidAskMid Ask(double value);

            IBidAskMid Mid(double value);

            /// <summary>
            /// A live view of the stored values. Each value is null until its setter is called.
            /// </summary>
            IBidAskMidParams Properties { get; }
        }

        /// <summary>
        /// A null entry means that side of the quote was not given, so it is left out of the
        /// request.
        /// </summary>
        public interface IBidAskMidParams
        {
            double? Bid { get; }

            double? Ask { get; }

            double? Mid { get; }
        }

        public interface IFxAsianDefinition
        {
            IFxAsianDefinition AverageSoFar(double average);

            IFxAsianDefinition AverageType(Option.AvgType type);

            IFxAsianDefinition FixingFrequency(Option.FixingFrequency frequency);

            IFxAsianDefinition FixingRicSource(string source);

            IFxAsianDefinition FixingStartDate(DateTime date);

            IFxAsianDefinition FixingStartDate(string date);

            IFxAsianDefinition FixingEndDate(DateTime date);

            IFxAsianDefinition FixingEndDate(string date);

            IFxAsianDefinition IncludeHolidays(bool include);

            IFxAsianDefinition IncludeWeekends(bool include);

            /// <summary>
            /// A read-only view. Every value is null until set, and null values are not serialized.
            /// </summary>
            IFxAsianDefinitionParams Properties { get; }
        }

        public interface IFxAsianDefinitionParams
        {
            double? AverageSoFar { get; }

            Option.AvgType? AverageType { get; }

            Option.FixingFrequency? FixingFrequency { get; }

            string FixingRicSource { get; }

            string FixingStartDate { get; }

            string FixingEndDate { get; }

            bool? IncludeHolidays { get; }

            bool? IncludeWeekends { get; }
        }

        /// <summary>
        /// Specifies the details about the barrier option definition
        /// </summary>
        public interface IFxBarrierDefinition
        {
            /// <summary>
            /// Specifies the FX barrier option exercise style. Possible values are European, American, Forward start window and early end window.
            /// </summary>
            IFxBarrierDefinition BarrierMode(BarrierMode mode);

            /// <summary>
            /// Specifies whether the strike is higher or lower than the barrier level
            /// </summary>
            IFxBarrierDefinition UpOrDown(Option.UpOrDown upOrDown);

            /// <summary>
            /// Specifies whether the FX barrier option contract is of knock-out or knock-in type
            /// </summary>
            IFxBarrierDefinition InOrOut(Option.InOrOut inOrOut);

            /// <summary>
            /// Specifies the start date of the timing window. It is used in case of forward start window or early end window barrier option types
            /// </summary>
            IFxBarrierDefinition WindowStartDate(DateTime date);

            /// <summary>
            /// Specifies the start date of the timing window. It is used in case of forward start window or early end window barrier option types
            /// </summary>
            IFxBarrierDefinition WindowStartDate(string date);

            /// <summary>
            /// Specifies the end of the early end window option (if barrier breaching happened after the window, there will be no payment)
            /// </summary>
            IFxBarrierDefinition WindowEndDate(DateTime date);

            /// <summary>
            /// Specifies the end of the early end window option (if barrier breaching happened after the window, there will be no payment)
            /// </summary>
            IFxBarrierDefinition WindowEndDate(string date);

            /// <summary>
            /// Specifies the FX barrier option Rebate Amount
            /// </summary>
            IFxBarrierDefinition RebateAmount(double amount);

            /// <summary>
            /// A live view of the barrier values. Level is fixed by the constructor.
            /// </summary>
            IFxBarrierDefinitionParams Properties { get; }
        }

        public interface IFxBarrierDefinitionParams
        {
            /// <summary>
            /// This is not nullable because the level is always supplied at construction.
            /// </summary>
            double Level { get; }

            BarrierMode? BarrierMode { get; }

            Option.UpOrDown? UpOrDown { get; }

            Option.InOrOut? InOrOut { get; }

            string WindowStartDate { get; }

            string WindowEndDate { get; }

            double? RebateAmount { get; }
        }

        /// <summary>
        /// Specifies the details about the binary option definition.
        /// If PayoutAmount is supplied then PayoutCcy is expected
        /// </summary>
        public interface IFxBinaryDefinition
        {
            /// <summary>
            /// Specifies the settlement payout amount that option will returns.
            /// </summary>
            IFxBinaryDefinition PayoutAmount(double amount);

            /// <summary>
            /// Specifies the settlement payout currency that option will returns.
            /// </summary>
            IFxBinaryDefinition PayoutCcy(string ccy);

            IFxBinaryDefinitionParams Properties { get; }
        }

        public interface IFxBinaryDefinitionParams
        {
            /// <summary>
            /// The binary type and the trigger are fixed by the factory arguments and cannot be
            /// changed through the builder.
            /// </summary>
            BinaryType BinaryType { get; }

            double Trigger { get; }

            SettlementType? SettlementType { get; }

            double? PayoutAmount { get; }

            string PayoutCcy { get; }
        }

        /// <summary>
        /// Specifies the details about the double barrier option definition
        /// </summary>
        public interface IFxDoubleBarrierDefinition
        {
            /// <summary>
            /// This builder has no setters. All of its state comes from the factory arguments.
            /// </summary>
            IFxDoubleBarrierDefinitionParams Properties { get; }
        }

        public interface IFxDoubleBarrierDefinitionParams
        {
            BarrierMode? BarrierMode { get; }
            /// <summary>
            /// These hold the builders themselves, not copies of their values. Changes made to a
            /// barrier info after it is passed in remain visible here.
            /// </summary>
            Option.IDoubleBarrierInfoDefinition BarrierUp { get; }
            Option.IDoubleBarrierInfoDefinition BarrierDown { get; }
        }

        /// <summary>
        /// Specifies the details about the double binary option definition.
        /// If PayoutAmount is supplied then PayoutCcy is expected
        /// </summary>
        public interface IFxDoubleBinaryDefinition
        {
            /// <summary>
            /// Specifies whether the option is cash or asset settled.
            /// </summary>
            IFxDoubleBinaryDefinition SettlementType(SettlementType settlementType);

            /// <summary>
            /// Specifies the settlement payout amount that option will returns.
            /// </summary>
            IFxDoubleBinaryDefinition PayoutAmount(double amount);

            /// <summary>
            /// Specifies the settlement payout currency that option will returns.
            /// </summary>
            IFxDoubleBinaryDefinition PayoutCcy(string ccy);

            IFxDoubleBinaryDefinitionParams Properties { get; }
        }

        public interface IFxDoubleBinaryDefinitionParams
        {
            DoubleBinaryType BinaryType { get; }

            /// <summary>
            /// As with the factory, up and down are told apart only by which property holds them.
            /// No ordering between the two values is checked here.
            /// </summary>
            double TriggerUp { get; }

            double TriggerDown { get; }

            SettlementType? SettlementType { get; }

            double? PayoutAmount { get; }

            string PayoutCcy { get; }
        }

        /// <summary>
        /// Specifies the details about the FX Option Dual Currency option definition
        /// </summary>
        public interface IFxDualCurrencyDefinition
        {
            IFxDualCurrencyDefinitionParams Properties { get; }
        }

        public interface IFxDualCurrencyDefinitionParams
        {
            string DepositStartDate { get; }
            /// <summary>
            /// This is a plain double, so an unset value reads as 0 and cannot be told apart from a
            /// real 0.
            /// </summary>
            double MarginPercent { get; }
        }

        /// <summary>
        /// Specifies the details about the forward start option definition.
        /// </summary>
        public interface IFxForwardStartDefinition
        {
            IFxForwardStartDefinition ForwardStartDate(DateTime date);
            IFxForwardStartDefinition ForwardStartDate(string date);

            IFxForwardStartDefinitionParams Properties { get; }
        }

        public interface IFxForwardStartDefinitionParams
        {
            string ForwardStartDate { get; }
            string ForwardStartTenor { get; }
            /// <summary>
            /// This is a plain double fixed at construction.
            /// </summary>
            double StrikePercent { get; }
        }

        /// <summary>
        /// Pricing settings for FX options. The quote setters take IBidAskMid builders, so each
        /// market input can carry its own bid, ask and mid.
        /// </summary>
        public interface IFxPricingDefinition : IPricingParameters
        {
            IFxPricingDefinition ValuationDate(DateTime date);

            IFxPricingDefinition ValuationDate(string date);

            IFxPricingDefinition MarketDataDate(DateTime date);

            IFxPricingDefinition MarketDataDate(string date);

            IFxPricingDefinition ReportCcy(string value);

            IFxPricingDefinition MarketValueInDealCcy(double value);

            IFxPricingDefinition PricingModelType(PricingModelType type);

            IFxPricingDefinition PriceSide(PriceSide side);

            IFxPricingDefinition VolatilityModel(VolatilityModel model);

            IFxPricingDefinition FxSwapCalculationMethod(SwapCalculationMethod method);

            /// <summary>
            /// The quote builder is passed in by reference. Values set on it afterwards still
            /// affect this definition.
            /// </summary>
            IFxPricingDefinition FxSpotObject(IBidAskMid side);

            IFxPricingDefinition AtmVolatilityObject(IBidAskMid side);

            IFxPricingDefinition RiskReversal10DObject(IBidAskMid side);

            IFxPricingDefinition RiskReversal25DObject(IBidAskMid side);

            IFxPricingDefinition Butterfly10DObject(IBidAskMid side);

            IFxPricingDefinition Butterfly25DObject(IBidAskMid side);

            IFxPricingDefinition ForwardPointsObject(IBidAskMid side);

            IFxPricingDefinition ForeignDepositRatePercentObject(IBidAskMid side);

            IFxPricingDefinition DomesticDepositRatePercentObject(IBidAskMid side);

            IFxPricingDefinition ImpliedVolatilityObject(IBidAskMid side);

            /// <summary>
            /// A time zone picked from the fixed CutoffTimeZone list. CutoffTime is a separate
            /// free-text setting.
            /// </summary>
            IFxPricingDefinition CutoffTimeZone(CutoffTimeZone cuttoff);

            /// <summary>
            /// The free-text time is not parsed or validated here.
            /// </summary>
            IFxPricingDefinition CutoffTime(string cuttoff);

            /// <summary>
            /// The quote entries come back as IBidAskMidParams views. Each is null when the
            /// matching setter was never called.
            /// </summary>
            IFxPricingDefinitionParams Properties { get; }
        }

        public interface IFxPricingDefinitionParams
        {
            string ValuationDate { get; }

            string MarketDataDate { get; }

            string ReportCcy { get; }

            double? MarketValueInDealCcy { get; }

            PricingModelType? PricingModelType { get; }

            PriceSide? PriceSide { get; }

            VolatilityModel? VolatilityModel { get; }

            SwapCalculationMethod? FxSwapCalculationMethod { get; }

            IBidAskMidParams FxSpotObject { get; }

            IBidAskMidParams AtmVolatilityObject { get; }

            IBidAskMidParams RiskReversal10DObject { get; }

            IBidAskMidParams RiskReversal25DObject { get; }

            IBidAskMidParams Butterfly10DObject { get; }

            IBidAskMidParams Butterfly25DObject { get; }

            IBidAskMidParams ForwardPointsObject { get; }

            IBidAskMidParams ForeignDepositRatePercentObject { get; }

            IBidAskMidParams DomesticDepositRatePercentObject { get; }

            IBidAskMidParams ImpliedVolatilityObject { get; }

            CutoffTimeZone? CutoffTimeZone { get; }

            string CutoffTime { get; }
        }

        /// <summary>
        /// Price side used in an FX option calculation
        /// </summary>
        public enum PriceSide
        {
            /// <summary>
            /// Specifies Bid price site
            /// </summary>
            Bid,

            /// <summary>
            /// Specifies Ask price site
            /// </summary>
            Ask,

            /// <summary>
            /// Specifies Mid price site
            /// </summary>
            Mid,

            /// <summary>
            /// Specifies last price site
            /// </summary>
            Last
        }

        /// <summary>
        /// Pricing type used in an FX option calculation
        /// </summary>
        public enum PricingModelType
        {
            /// <summary>
            /// Specifies Black and Schole pricing type
            /// </summary>
            BlackScholes,

            /// <summary>
            /// Specifies Whaley pricing type
            /// </summary>
            Whaley,

            /// <summary>
            /// Specifies Binomial pricing type
            /// </summary>
            Binomial,

            /// <summary>
            /// Specifies Trinomial pricing type
            /// </summary>
            Trinomial,

            /// <summary>
            /// Specifies Vanna Volga pricing type
            /// </summary>
            VannaVolga
        }

        /// <summary>
        /// Specifies the FX option settlement type (asset or cash settled)
        /// </summary>
        public enum SettlementType
        {
            /// <summary>
            /// Specifies Cash settlement type
            /// </summary>
            Cash,

            /// <summary>
            /// Specifies Asset settlement type
            /// </summary>
            Asset
        }

        /// <summary>
        /// FX option swap calculation method
        /// </summary>
        public enum SwapCalculationMethod
        {
            /// <summary>
            /// Specifies FX swap method
            /// </summary>
            FxSwap,

            /// <summary>
            /// Specifies that the deposit value should be derived from the FX swap prices.
            /// </summary>
            FxSwapImpliedFromDeposit,

            /// <summary>
            /// Specifies that the Deposit Currency 1 value should be derived from the FX swap prices and Deposit Currency 2.
            /// </summary>
            DepositCcy1ImpliedFromFxSwap,

            /// <summary>
            /// Specifies that the Deposit Currency 2 value should be derived from the FX swap prices and Deposit Currency 1.
            /// </summary>
            DepositCcy2ImpliedFromFxSwap
        }

        /// <summary>
        /// FX Option Volatility model type
        /// </summary>
        public enum VolatilityModel
        {
            /// <summary>
            /// Specifies volatility calculation based on SABR
            /// </summary>
            SABR,

            /// <summary>
            /// Specifies volatility calculation based on using Cubic spline technique from delta volatility quotes
            /// </summary>
            CubicSpline,

            /// <summary>
            /// Specifies volatility calculation based on SVI
            /// </summary>
            SVI,

            /// <summary>
            /// Specifies volatility calculation based on using Twin Lognormal technique from delta volatility quotes
            /// </summary>
            TwinLognormal,

            /// <summary>
            /// Specifies volatility calculation based on using Vanna Volga technique
            /// </summary>
            VannaVolga
        }

        /// <summary>
        /// Specifies the type of Vol, whether Implied Volatility or SVI Surface
        /// </summary>
        public enum VolatilityType
        {
            /// <summary>
            /// Specifies Implied Volatility
            /// </summary>
            Implied,

            /// <summary>
            /// Specifies SVI Surface volatility
            /// </summary>
            SVISurface
        }
    }
}
