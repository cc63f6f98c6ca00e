using System.Linq;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// What an events stream of one instrument needs. The record type follows the event types:
    /// trades, quotes or both (trades when none are set, as for the request).
    /// </summary>
    internal class EventsContainer : IEventsHistoricalContainer
    {
        private readonly IEventsDefinition _definition;

        public EventsContainer(string instrument, IEventsDefinition definition, IStreamCallback streamCb)
        {
            Instrument = instrument;
            _definition = definition;
            StreamCb = streamCb;
            var eventTypes = definition.Properties.EventTypes ?? new[] { Events.EventType.Trade };
            RecordType = eventTypes.Aggregate(Rules.TsRecordType.None,
                (type, eventType) => type | (eventType == Events.EventType.Quote ? Rules.TsRecordType.Taq : Rules.TsRecordType.Tas));
        }

        public string Instrument { get; }
        public IDataSetDefinition HistoricalDefinition => _definition;
        public IStreamCallback StreamCb { get; }
        public ISummarizer Summarizer { get; private set; }
        public Rules.TsRecordType RecordType { get; }
        public HistoricalPricing.Sessions[] Sessions => _definition.Properties.Sessions;

        public void DefineSummarizer(IHistoricalProcessor processor)
        {
            Summarizer = new EventsSummarizer(Instrument, processor);
        }
    }
}
