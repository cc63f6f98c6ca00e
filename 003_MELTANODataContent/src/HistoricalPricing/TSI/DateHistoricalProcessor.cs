/*
 * Fetches historical pricing for one instrument and aligns it with live stream data by timestamp
 * ("blending"). InitAsync first decides whether streaming applies: if the requested end date is
 * already past, or the metadata fails to load, the snapshot is pushed straight to the stream
 * callbacks and false is returned. Otherwise ExtractHistoricalDataAsync fetches the snapshot,
 * builds a blending table from it and seeds the summarizer. Stream inserts and updates are then
 * applied to that held dataset, and DeliverHistoricalData pushes it and completes the open task.
 * NormalizeAsync turns metadata filter clauses into records, using the blending table and trading
 * sessions to decide which to keep.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using NLog;
using Stream = System.IO.Stream;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal class DateHistoricalProcessor : IHistoricalProcessor, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ISession _session;
        /// <summary>
        /// Used only by InitAsync to load metadata, then set to null.
        /// </summary>
        private IRules _rules;

        /// <summary>
        /// Reused by every NormalizeAsync call; the returned list is this same instance, so a later
        /// call clears what an earlier caller received.
        /// </summary>
        private List<ITSRecord> _records = new List<ITSRecord>();
        private HashSet<string> _uniqueCodes = new HashSet<string>();

        private IDataSetResponse _historicalData;
        /// <summary>
        /// Set by ExtractHistoricalDataAsync and completed then cleared by DeliverHistoricalData,
        /// so DeliverHistoricalData depends on an extraction having run first.
        /// </summary>
        private TaskCompletionSource<Delivery.Stream.Stream.State> _openTask;
        private IHistoricalContainer _container;

        private IInstrumentMeta _instrumentMeta;
        private TSTable _blendingTable;
        /// <summary>
        /// In the shown code this only gates the one-time "Successfully blended" debug message;
        /// Reset puts it back to wait so the next successful blend logs again.
        /// </summary>
        private BlendingState _blendingState = BlendingState.wait;

        private bool disposedValue;

        public DateHistoricalProcessor(ISession session, IRules rules = null)
        {
            _session = session;
            _rules = rules ?? new Rules();
        }

        /// <summary>
        /// Returns true only when the end date is current and metadata loaded; on false the
        /// snapshot (or an error) has already gone through the stream callbacks.
        /// </summary>
        public async Task<bool> InitAsync(IHistoricalContainer container, Summaries.Interval interval)
        {
            _container = container;

            if (!HistoricalEndDateIsCurrent())
            {
                await PublishHistoricalData().ConfigureAwait(false);
                return false;
            }

            try
            {
                _instrumentMeta = await _rules.LoadMetadataAsync(_container, _session, interval).ConfigureAwait(false);
                _rules = null; //don't need it anymore 

                return true;
            }
            catch (Exception x)
            {
                logger.Error("Failed to load meta data. " + x.Message);
                // The status says the stream is non-streaming but the data is still Ok, and the
                // historical snapshot follows it through PublishHistoricalData.
                _container.StreamCb.StatusCb(new JObject()
                {
                    { 
                        "Contents", new JObject()
                        {
                            { "Type", "Status" },
                            {
                                "State", new JObject() 
                                { 
                                    { "Stream", "NonStreaming" },
                                    { "Data", "Ok" },
                                    { "Code", "NoMetadata" },
                                    { "Text",string.Format("Unable to load instrument metadata for {0} - {1}", _container.Instrument, interval) }
                                }
                            }
                        }
                    }
                });

                await PublishHistoricalData().ConfigureAwait(false);

                return false;
            }
        }

        /// <summary>
        /// Failures are reported through ErrorCb and logged rather than thrown, including a
        /// successful response that carries no data.
        /// </summary>
        private async Task PublishHistoricalData()
        {
            try
            {
                var result = await RequestHistoricalData().ConfigureAwait(false);
                if (!result.IsSuccess || result.Data.IsEmpty)
                {
                    var error = $"Historical data not available for instrument: {_container.Instrument}";
                    // The HTTP status is appended only when the request failed; a successful but
                    // empty response logs the bare message.
                    logger.Error($"{(result.IsSuccess ? error : $"{error}: {result.HttpStatus}")}");

                    _container.StreamCb.ErrorCb(error + ".  See logs for more details.");

                    return;
                }

                _container.StreamCb.InsertCb(result.Data);
            }
            catch (Exception x)
            {
                var error = "Failed to retrieve historical data. " + x.Message;
                logger.Error(error);
                _container.StreamCb.ErrorCb(error);
            }
        }

        /// <summary>
        /// Returns null on success, otherwise the error text; the summarizer is seeded only on
        /// success.
        /// </summary>
        public async Task<string> ExtractHistoricalDataAsync(TaskCompletionSource<Delivery.Stream.Stream.State> openTask)
        {
            _openTask = openTask;

            var status = await ProcessHistoricalRequestAsync().ConfigureAwait(false);
            if (status == null)
            {
                // The blending table is non-null here, because ProcessHistoricalRequestAsync
                // returns null only after building it.
                _container.Summarizer.InitHistoricalBar(_historicalData.Data.Raw, _blendingTable);
            }
            return status;
        }

        public void ApplyInsertToExtraction(string item, IDataSet data)
        {
            // Both apply methods mutate the dataset kept by a successful extraction;
            // _historicalData is set only there.
            _historicalData.Data.InsertNewBar(item, data);
        }

        public void ApplyUpdateToExtraction(string item, IDataSet data)
        {
            _historicalData.Data.UpdateFirstBar(item, data);
        }

        public void DeliverHistoricalData()
        {
            // Without a blending table nothing is inserted, but the open task is still completed
            // as Opened.
            if (_blendingTable != null)
            {
                _container.StreamCb.InsertCb(_historicalData.Data);
            }

            _openTask.TrySetResult(Delivery.Stream.Stream.State.Opened);
            _openTask = null;
        }

        public string Instrument
        {
            get { return _container.Instrument; }
        }

        public IInstrumentMeta InstrumentMetadata
        {
            get { return _instrumentMeta; }
        }

        public IStreamCallback StreamCb
        {
            get { return _container.StreamCb; }
        }

        public bool ApplyQualifierFiltering
        {
            get { return true; }
        }

        public HistoricalPricing.Sessions[] Sessions
        {
            get { return _container.Sessions; }
        }
        
        /// <summary>
        /// With IsRefresh set, the clause conditions are skipped, so every clause attempts to
        /// generate a record.
        /// </summary>
        public Task<IList<ITSRecord>> NormalizeAsync(bool IsRefresh)
        {
            _uniqueCodes.Clear();
            _records.Clear();

            foreach (var filter in InstrumentMetadata.DataFilterClauses)
            {
                if (IsRefresh || filter.EvaluateConditions(_container.Summarizer))
                {
                    try
                    {
                        var record = filter.GenerateRecord(_container.Summarizer);

                        bool notEmpty = record != null && !record.IsEmpty();
                        
                        // IsBlended reads the blending table's timestamp; if no table was built
                        // this throws, the warning below is logged and the clause is dropped.
                        bool blendOk = notEmpty && IsBlended(record); //fails only if Stream is lagging Historical.  For many ric's this is impossible but keep it.  Likely RefreshCb will fix data after it becomes available from stream

                        bool tradingSessionOk = record != null && record.IsInTradingSession(InstrumentMetadata.TradingSessions, true); //DateTime parse has some overhead

                        //Taking the 1st matching stream data clause based on Qualifier. The first clause is first sorted by qualifier then order of clause.
                        bool evalDatafilter = filter.RootClause == null || _uniqueCodes.Add(filter.RootClause); 

                        // The root-clause claim above is made before this test, so a clause whose
                        // record is empty, unblended or out of session still uses up its root
                        // code; for example, two clauses sharing root "X" where the first record
                        // is empty keep neither.
                        if (blendOk && tradingSessionOk && evalDatafilter)
                        {
                            _records.Add(record);
                        }
                    }
                    catch (Exception x)
                    {
                        logger.Warn(x, "Issues normalizing " + Instrument + " clause: " + filter.Annotation);
                    }
                }
            }
            
            // The work is synchronous; the task only wraps the list.
            return Task.FromResult(_records as IList<ITSRecord>);
        }

        public void Reset()
        {
            _blendingState = BlendingState.wait;
        }

        /// <summary>
        /// True when there is no summaries end date; an unparseable date counts as not current.
        /// RoundtripKind keeps a "Z" date as UTC, while one without an offset stays Unspecified and
        /// is compared to UtcNow as written.
        /// </summary>
        private bool HistoricalEndDateIsCurrent()
        {
            string endDate = null;
            if (_container.HistoricalDefinition is ISummariesDefinition summariesDefinition)
            {
                endDate = summariesDefinition.Properties.EndDate;
            }

            if (endDate != null)
            {
                try
                {
                    return DateTime.Parse(endDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) >= DateTime.UtcNow;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            
            return true;
        }

        private Task<IDataSetResponse> RequestHistoricalData()
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Requesting Historical Pricing for item: {_container.Instrument}. Definition Details: {_container.HistoricalDefinition})");
            }

            // The default token means the request cannot be cancelled from here.
            return _container.HistoricalDefinition.GetDataAsync(_session, default(CancellationToken));
        }

        private async Task<string> ProcessHistoricalRequestAsync()
        {
            var result = await RequestHistoricalData().ConfigureAwait(false);
            if (!result.IsSuccess || result.Data.IsEmpty)
            {
                var error = $"Historical data not available for instrument: {_container.Instrument}";
                logger.Error($"{(result.IsSuccess ? error : $"{error}: {result.HttpStatus}")}");

                return error;
            }

            // Only the first element of the raw array is read for metadata.
            if (result.Data.Raw is JArray raw && raw[0] is JObject data)
            {
                _historicalData = result;
                ProcessHistoricalBlending(data);

                // An error is returned if no blending table was built, although _historicalData
                // has already been kept.
                return _blendingTable == null ? "TSI Blending: Issues processing Historical Data" : null;
            }
            else
            {
                var error = "Historical data malformed";
                logger.Error($"{error}. Unexpected data found in Historical response: {result.Data.Raw}");
                return error;
            }
        }

        /// <summary>
        /// Builds the blending table from one of two sources: the meta.blendingEntry headers plus
        /// its first data row, or, when there are no meta headers, the response's top-level headers
        /// with a row made up here.
        /// </summary>
        private void ProcessHistoricalBlending(JObject data)
        {
            var path = "meta.blendingEntry.headers";
            if (data.SelectToken(path) is JArray blendingHeaders)
            {
                path = "meta.blendingEntry.data";
                if (data.SelectToken(path) is JArray blendingData)
                {
                    // Only the first row of the blending data is used.
                    if (blendingData[0] is JArray tableData)
                    {
                        _blendingTable = new TSTable(tableData, blendingHeaders, "DATE");
                    }
                }
            }
            else// if we are creating a new blending entry it doesn't have meta data
            {
                //It is possible to receive historical data w/o metadata "block"
                //IOW.  There are two cases: meta exists (above) and not (below)
                //Summaries-only data can only come from live stream, so it blends to the last tick

                path = "[0].headers";
                // This looks up the whole raw array, not the first element passed in as data.
                if (_historicalData.Data.Raw.SelectToken(path) is JArray blendingNoMeta)
                {
                    var headers = new JArray() { };

                    //a place holder for the instrument name (if present), then the current timestamp.  Then all the summaries fields are extrapolated as part of the blend done by Summarizer::InitHistoricalBar()
                    if (blendingNoMeta[0]?["name"]?.ToString() == "Instrument")
                    {
                        headers.Add(Instrument);
                    }
                    // The made-up row follows the header order: for headers starting with
                    // Instrument the row is [instrument name, today's UTC date at midnight];
                    // otherwise it is just the date.
                    headers.Add(DateTime.UtcNow.Date);


                    _blendingTable = new TSTable(headers, blendingNoMeta, "DATE"); 
                }
            }

            //if system starts up and cannot get anything from Hist pricing - blending table is null. So we will try to re-request it when first stream data arrived instead of zero request
            if(_blendingTable == null)
            {
                // The path in the message is the last one tried: "meta.blendingEntry.data" when
                // meta headers existed, "[0].headers" when the fallback also failed.
                logger.Warn($"TSI Blending: No Historical data. Cannot find element: [{path}] within Historical response: {data}");
            }
        }

        //TSI Blending is "Timestamp" aligning between the Historical Data Snapshot and the Streaming Data Snapshot.
        //In other words, delivered row uses streaming data with updated "Open" and "Close" fields so that
        //the "Timestamp" field aligns with the data provided by RDP Historical Pricing.  IMPORTANT!
        //At this point, there are two separate and unique Snapshot datasets; which we take the Historical dataset
        //and insert it into the indexed position of the top level "Intraday::CurrentData"
        private bool IsBlended(ITSRecord record)
        {
            // The return value depends only on the record's check against the historical
            // timestamp; the state change just limits logging to the first success after a wait.
            if (record.IsBlended(_blendingTable.Timestamp))
            {
                if (_blendingState != BlendingState.blended)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.Debug($"TSI Blending: Successfully blended.  Historical: {_blendingTable.Timestamp} Stream: {record.Timestamp}");
                    }
                    _blendingState = BlendingState.blended;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Managed fields are released only when called with disposing true; the finalizer path
        /// only marks the object disposed, and repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _instrumentMeta?.Dispose();
                    _instrumentMeta = null;

                    _records.Clear();
                    _records = new List<ITSRecord>();

                    _uniqueCodes.Clear();
                    _uniqueCodes = new HashSet<string>();

                    _container = null;
                    _rules = null;
                    _historicalData = null;
                    _blendingTable = null;
                }

                disposedValue = true;
            }
        }

        ~DateHistoricalProcessor()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Implemented explicitly, so Dispose is reachable only through an IDisposable reference;
        /// suppressing finalization avoids a second, redundant pass.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
