/*
 * Exposes an exchange time zone offset as an int.
 */
namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    internal interface ITimeZone
    {
        int ExchangeTimeZoneOffset { get; }
    }
}
