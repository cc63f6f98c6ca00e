/*
 * An IHistoricalContainer for events that also takes an IHistoricalProcessor through
 * DefineSummarizer.
 */
using MELTANO.Data.Content.Data;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal interface IEventsHistoricalContainer : IHistoricalContainer
    {
        void DefineSummarizer(IHistoricalProcessor processor);

    }
}
