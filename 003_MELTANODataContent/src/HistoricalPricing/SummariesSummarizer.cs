using System.Collections.Generic;
using MELTANO.Data.Content.HistoricalPricing.TSI;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Builds bars from live records. A record whose period (its bar date for the interval and
    /// timestamp label) is the partial bar's updates that bar with the fields its derivation rules
    /// change; a later period closes the partial bar and inserts a new one; an earlier period is
    /// dropped. A refresh repeats values the blended history already holds, so the bar fields of
    /// the history's blending entry are taken out of a refresh's mapped record.
    /// </summary>
    internal class SummariesSummarizer : Summarizer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly bool _isInterday;

        public override Summaries.Interval Interval => this._interval;

        public SummariesSummarizer(string instrument, IHistoricalProcessor processor, Summaries.Interval interval, bool interday, string[] userDefinitionFields = null)
            : base(instrument, processor, interval, interday, null, userDefinitionFields)
        {
            _isInterday = interday;
        }

        public override void SummarizeRecords(IList<ITSRecord> records)
        {
            foreach (ITSRecord record in records)
            {
                var partial = _historicalBar.SummarizePartialBar(record.Timestamp, Rules.GlobalMeta.DerivationRules);
                var mapped = _summarizerRules.MapStreamingData(partial, record, this);
                if (LastMsg?["Type"]?.ToString() == "Refresh")
                {
                    _historicalBar.FilterBlendedValues(mapped);
                }
                var summaryDate = _summarizerRules.GetDateOfRecord(_interval, IntervalMinutes(_interval), mapped, _historicalBar.TimestampLabel);
                if (mapped.IsEmpty() || summaryDate < _historicalBar.PartialBarTimestamp)
                {
                    logger.Debug($"TSI: record {record.MsgSeqNum} of {_processor.Instrument} left out of the {_interval} bars");
                    _historicalBar.UndoSummarizedRecordTimestamp();
                    continue;
                }

                if (summaryDate > _historicalBar.PartialBarTimestamp)
                {
                    _historicalBar.PublishInsert(_summarizerRules.DefineNewBar(mapped, summaryDate), _processor.StreamCb, _isInterday);
                }
                else
                {
                    _historicalBar.PublishUpdate(_summarizerRules.DefineUpdatedBar(partial, mapped, summaryDate), _processor.StreamCb, _isInterday);
                }
                _historicalBar.UpdateFullBar();
            }
        }

        /// <summary>
        /// Length of an intraday interval in minutes; 1 for the others, whose bar dates do not use it.
        /// </summary>
        private static int IntervalMinutes(Summaries.Interval interval)
        {
            switch (interval)
            {
                case Summaries.Interval.PT5M: return 5;
                case Summaries.Interval.PT10M: return 10;
                case Summaries.Interval.PT30M: return 30;
                case Summaries.Interval.PT60M:
                case Summaries.Interval.PT1H: return 60;
                default: return 1;
            }
        }
    }
}
