/*
 * Groups shared option enums, along with the double-barrier info builder and its params view,
 * under one static class.
 */
namespace MELTANO.Data.Content.IPA
{
	public static class Option
    {
        public enum AvgType
        {
            ArithmeticRate, ArithmeticStrike, GeometricRate, GeometricStrike
        }

        public enum FixingFrequency
        {
            Daily, Weekly, BiWeekly, Monthly, Quaterly, SemiAnnual, Annual
        }

        /// <summary>
        /// The setters return the same interface, so InOrOut and RebateAmount can be chained; there
        /// is no setter for Level here.
        /// </summary>
        public interface IDoubleBarrierInfoDefinition
        {
            IDoubleBarrierInfoDefinition InOrOut(InOrOut inOrOut);
            IDoubleBarrierInfoDefinition RebateAmount(double amount);

            IDoubleBarrierInfoDefinitionParams Properties { get; }
        }
        public interface IDoubleBarrierInfoDefinitionParams
        {
            /// <summary>
            /// Level is a plain double, unlike InOrOut and RebateAmount, which use null to mean not
            /// set.
            /// </summary>
            double Level { get; }
            InOrOut? InOrOut { get; }
            double? RebateAmount { get; }
        }

        public enum InOrOut { In, Out }

        public enum OptionSelection
        {
            Open, Close, Default
        }
        public enum UpOrDown { Up, Down }

    }
}
