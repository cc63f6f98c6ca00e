/*
 * Operators a condition can use, with explicit values 0 to 11 covering existence, containment,
 * logical and comparison tests.
 */
namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal enum MarketRuleOperator
    {
        Exist = 0,
        NotExist = 1,
        Contains = 2,
        NotContains = 3,
        And = 4,
        Or = 5,
        Equal = 6,
        NotEqual = 7,
        GreaterThan = 8,
        GreaterThanOrEqualTo = 9,
        LessThan = 10,
        LessThanOrEqualTo = 11
    }
}
