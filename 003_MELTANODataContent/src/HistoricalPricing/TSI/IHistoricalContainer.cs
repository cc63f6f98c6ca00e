/*
 * A read-only view of one instrument's historical request. It holds the data set definition, the
 * callback that receives stream output, the summarizer, the record type and the trading sessions
 * to use.
 */
using MELTANO.Data.Content.Data;
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
	internal interface IHistoricalContainer
	{
		string Instrument { get; }
		public IDataSetDefinition HistoricalDefinition { get; }
		IStreamCallback StreamCb { get; }
		ISummarizer Summarizer { get; }
		Rules.TsRecordType RecordType { get; }
		HistoricalPricing.Sessions[] Sessions { get; }
	}
}
