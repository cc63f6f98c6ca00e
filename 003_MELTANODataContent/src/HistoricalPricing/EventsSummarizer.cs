/*
 * Turns each incoming time-series record into a one-row event bar and pushes it to the processor's
 * stream callback straight away, with no aggregation across records. A row always carries
 * DATE_TIME taken from the record's timestamp, then EVENT_TYPE and RTL when the historical field
 * set allows them, then every other column of the full bar, filled from the record or set to null.
 * Each row is serialized by the shared historical bar and wrapped in a DataSet. That DataSet uses
 * the data config cached by HistoricalPricing.ProcessResponseAsync, which stays null until a
 * response has been processed there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELTANO.Data.Content.HistoricalPricing.TSI;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing
{
    internal class EventsSummarizer : Summarizer
    {
        public override Summaries.Interval Interval => this._interval;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string BarKey = "DATE_TIME";

        public EventsSummarizer(string instrument, IHistoricalProcessor processor, ISummarizerRules rules = null) : base(instrument, processor, Summaries.Interval.Event, false, rules)
        {
        }

        public override void SummarizeRecords(IList<ITSRecord> records)
        {
            // Null and empty batches return before anything is sent, so no DataSet is built for
            // them.
            if (records is null || records.Count == 0)
            {
                return;
            }

            foreach (ITSRecord record in records)
            {
                TSTable tsTable = CreateEventBar(record);
                var stream = this._historicalBar.GenerateJsonData(tsTable, false);
                // Each record is inserted on its own, so a batch of three records causes three
                // InsertCb calls, in the order the records arrive.
                _processor.StreamCb.InsertCb(new DataSet(HistoricalPricing.GetDataConfig(), stream));
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.Trace($"TSI Insert based on msg: {record.MsgSeqNum}\n{stream}");
                }
            }
        }

        private TSTable CreateEventBar(ITSRecord record)
        {
            var tableBar = new TSTable(BarKey, new JValue(record.Timestamp));
            var fieldName = "EVENT_TYPE";
            //element containing the event type and the sequence number of the event
            if (HistoricalFieldExists(fieldName))
            {
                tableBar.Add(fieldName, new JValue(record.Type));
            }

            fieldName = "RTL";
            if (HistoricalFieldExists(fieldName))
            {
                // RTL holds the summarizer's own sequence number, not the record's MsgSeqNum.
                tableBar.Add(fieldName, this.SeqNumber);
            }

            // Without a full bar template, the row holds only DATE_TIME and the optional
            // EVENT_TYPE and RTL columns.
            if (_historicalBar.FullBar != null)
            {
                List<string> fieldNames = _historicalBar.FullBar.Table.Select(element => element.Key).ToList();
                foreach (string field in fieldNames)
                {
                    // Columns already set above are skipped, so a record field named DATE_TIME,
                    // EVENT_TYPE or RTL never replaces them.
                    if (!tableBar.ContainsKey(field))
                    {
                        if (record.TryGetField(field, out JValue value))
                        {
                            tableBar.Add(field, value);
                        }
                        else
                        {
                            // Missing fields become explicit nulls, so every row has the same
                            // columns as the full bar.
                            tableBar.Add(field, JValue.CreateNull());
                        }
                    }
                }
            }

            return tableBar;
        }
    }
}
