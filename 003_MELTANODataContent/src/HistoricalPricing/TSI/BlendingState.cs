/*
 * States that IRtlBlending.Blend returns and that its CurrentState exposes.
 */
namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal enum BlendingState
    {
        None,
        blended,
        forced,
        retry,
        wait
    }
}
