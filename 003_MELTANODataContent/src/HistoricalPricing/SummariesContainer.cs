using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// What a summaries stream of one instrument needs: its definition (which also fetches the
    /// history), callbacks, record type, session filter and the bar-building summarizer.
    /// </summary>
    internal class SummariesContainer : IHistoricalContainer
    {
        private readonly ISummariesDefinition _definition;

        public SummariesContainer(string instrument, ISummariesDefinition definition, IStreamCallback streamCb, Rules.TsRecordType recordType)
        {
            Instrument = instrument;
            _definition = definition;
            StreamCb = streamCb;
            RecordType = recordType;
        }

        public string Instrument { get; }
        public IDataSetDefinition HistoricalDefinition => _definition;
        public IStreamCallback StreamCb { get; }
        public ISummarizer Summarizer { get; private set; }
        public Rules.TsRecordType RecordType { get; }
        public HistoricalPricing.Sessions[] Sessions => _definition.Properties.Sessions;

        /// <summary>
        /// Needs the processor's instrument metadata to be loaded already (its trading sessions
        /// seed the summarizer rules).
        /// </summary>
        public void DefineSummarizer(Summaries.Interval interval, IHistoricalProcessor processor)
        {
            Summarizer = new SummariesSummarizer(Instrument, processor, interval, _definition.Properties.IsInterday(), _definition.Properties.View);
        }
    }
}
