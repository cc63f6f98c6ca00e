/*
 * Fetches historical pricing for one instrument and either publishes it once or prepares it for
 * streaming, depending on whether the requested end date is still current. InitAsync decides the
 * path. On the streaming path it loads instrument metadata. ExtractHistoricalDataAsync then
 * fetches the response, keeps it, builds a blending table from the first element's blending entry,
 * and seeds the summarizer. NormalizeAsync waits until the blending service stops reporting wait,
 * then turns the metadata's filter clauses into records. The insert and update methods and
 * DeliverHistoricalData all use the stored response, so they need a successful extraction first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using NLog;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal class RtlHistoricalProcessor : IDisposable, IHistoricalProcessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ISession _session;
        /// <summary>
        /// Both collections are reused on every NormalizeAsync call and cleared at its start. A
        /// list returned earlier is therefore the same instance that the next call empties and
        /// refills.
        /// </summary>
        private HashSet<string> _uniqueCodes = new();
        private List<ITSRecord> _records = new();
        /// <summary>
        /// Used only by InitAsync to load metadata, then set to null, so InitAsync cannot load
        /// metadata a second time.
        /// </summary>
        private IRules _rules;
        /// <summary>
        /// Set by ExtractHistoricalDataAsync and completed and cleared by DeliverHistoricalData.
        /// While it is pending, BlendAsync also logs blending states.
        /// </summary>
        private TaskCompletionSource<Stream.State> _openTask;
        private RtlBlending _blendingService;
        private IHistoricalContainer _container;
        /// <summary>
        /// Stays true unless the definition is an events definition, because
        /// SetQualifierFilteringFlag only changes it in that case.
        /// </summary>
        private bool _applyQualifierFiltering = true;
        private IInstrumentMeta _instrumentMeta;
        /// <summary>
        /// Stays null until a blending entry has been parsed, and Reset clears it. While it is
        /// null, IsBlendedAsync reports not blended, so NormalizeAsync returns null.
        /// </summary>
        private TSTable _blendingTable;
        /// <summary>
        /// Latches true after a successful blend, so NormalizeAsync stops consulting the blending
        /// service until Reset.
        /// </summary>
        private bool _isBlended = false;

        /// <summary>
        /// The historical data.
        /// </summary>
        protected IDataSetResponse _historicalData = null;

        private bool disposedValue;

        public RtlHistoricalProcessor(ISession session, IRules rules = null)
        {
            _session = session;
            _rules = rules ?? new Rules();
        }

        /// <summary>
        /// Returns true only when the end date is current and metadata loads. Returning false means
        /// the data was already published once, or an error was reported, and no streaming follows.
        /// </summary>
        public async Task<bool> InitAsync(IHistoricalContainer container, Summaries.Interval interval)
        {
            _container = container;
            _blendingService = new RtlBlending(_container);
            SetQualifierFilteringFlag(_container);
            // An end date earlier than the current UTC time, or one that cannot be parsed, sends
            // the request down the one-shot publish path.
            if (!HistoricalEndDateIsCurrent())
            {
                await PublishHistoricalData().ConfigureAwait(false);
                return false;
            }
            try
            {
                var instrumentMeta = await _rules.LoadMetadataAsync(_container, _session, interval).ConfigureAwait(false);
                _instrumentMeta = instrumentMeta;
                _rules = null; // we dont need this as we alrdy extract the dsf datas
                return true;
            }
            catch (Exception e)
            {
                logger.Error($"Failed to load meta data. {e.Message}");
                // The status still reports Data as Ok, because a one-shot snapshot is published
                // right after this message even though metadata failed.
                _container.StreamCb.StatusCb(new JObject
                {
                    ["Contents"] = new JObject()
                    {
                        ["Type"] = "Status",
                        ["State"] = new JObject()
                        {
                            ["Stream"] = "NonStreaming",
                            ["Data"] = "Ok",
                            ["Code"] = "NoMetadata",
                            ["Text"] = $"Unable to load instrument metadata for {_container.Instrument} - {interval}"
                        }
                    }
                });
                await PublishHistoricalData().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Publish the historical data.
        /// </summary>
        /// <returns>The task.</returns>
        private async Task PublishHistoricalData()
        {
            try
            {
                var data = await RequestHistoricalData().ConfigureAwait(false);
                // A failed request and a successful but empty response are both reported through
                // ErrorCb, and nothing is inserted.
                if (!data.IsSuccess || data.Data.IsEmpty)
                {
                    var error = "Historical data not available for instrument: " + _container.Instrument;
                    logger.Error(data.IsSuccess ? error : $"{error}: {data.HttpStatus}" ?? "");
                    _container.StreamCb.ErrorCb(error + ".  See logs for more details.");
                    return;
                }

                _container.StreamCb.InsertCb(data.Data);
            }
            catch (Exception e)
            {
                var error = "Failed to retrieve historical data. " + e.Message;
                logger.Error(error);
                _container.StreamCb.ErrorCb(error);
            }
        }

        private void SetQualifierFilteringFlag(IHistoricalContainer container)
        {
            if (container.HistoricalDefinition is IEventsDefinition definition)
            {
                var adjustments = definition.Properties.Adjustments;
                // A null adjustments list turns qualifier filtering off, as does a list without
                // qualifiers.
                _applyQualifierFiltering = adjustments != null && adjustments.Contains(Events.Adjustments.qualifiers);
            }
        }

        /// <summary>
        /// Returns null on success. Only then does it seed the summarizer with the raw response and
        /// the blending table, which may still be null if the subclass override leaves it unset.
        /// </summary>
        public async Task<string> ExtractHistoricalDataAsync(TaskCompletionSource<Stream.State> openTask)
        {
            _openTask = openTask;
            var error = await ProcessHistoricalRequestAsync().ConfigureAwait(false);
            if (error == null)
            {
                _container.Summarizer.InitHistoricalBar(_historicalData.Data.Raw, _blendingTable);
            }

            return error;
        }

        public void ApplyInsertToExtraction(string item, IDataSet data)
        {
            _historicalData.Data.InsertNewBar(item, data);
        }

        public void ApplyUpdateToExtraction(string item, IDataSet data)
        {
            _historicalData.Data.UpdateFirstBar(item, data);
        }

        public void DeliverHistoricalData()
        {
            // This guard makes delivery happen once per open task. Later calls do nothing until
            // another extraction sets a new task.
            if (_openTask != null)
            {
                _container.StreamCb.InsertCb(_historicalData.Data);
                _openTask?.TrySetResult(Stream.State.Opened);
                _openTask = null;
            }
        }

        public string Instrument => _container.Instrument;
        public IInstrumentMeta InstrumentMetadata => _instrumentMeta;
        public IStreamCallback StreamCb => _container.StreamCb;
        public bool ApplyQualifierFiltering => _applyQualifierFiltering;
        public Sessions[] Sessions => _container.Sessions;

        /// <summary>
        /// Returns null while there is no blending table or while blending is still waiting.
        /// IsRefresh bypasses each clause's conditions, so every clause is tried.
        /// </summary>
        public async Task<IList<ITSRecord>> NormalizeAsync(bool IsRefresh)
        {
            // The short-circuit skips the blending step entirely once _isBlended has latched true.
            if (_isBlended || await IsBlendedAsync().ConfigureAwait(false))
            {
                _uniqueCodes.Clear();
                _records.Clear();
                foreach (var filterClause in InstrumentMetadata.DataFilterClauses)
                {
                    if (IsRefresh || filterClause.EvaluateConditions(_container.Summarizer))
                    {
                        try
                        {
                            ValidateAndAddRecord(_uniqueCodes, _records, filterClause);
                        }
                        catch (Exception e)
                        {
                            // A clause that throws is logged and skipped, so the remaining clauses
                            // are still processed.
                            logger.Warn(e, $"Issues normalizing {Instrument} clause: {filterClause.Annotation}");
                        }
                    }
                }

                return _records;
            }
            return null;
        }

        /// <summary>
        /// A clause's record is added only if it is non-null, non-empty and inside the instrument's
        /// trading sessions. Clauses that share a RootClause keep only the first accepted record. A
        /// rejected record does not claim its root, so if clause A's record falls outside the
        /// sessions, a later clause B with the same root can still add its own. Clauses with a null
        /// RootClause are always added.
        /// </summary>
        private void ValidateAndAddRecord(HashSet<string> uniqueCodes, List<ITSRecord> data, DataFilterClause clause)
        {
            var record = clause.GenerateRecord(_container.Summarizer);
            if (record != null && !record.IsEmpty() && record.IsInTradingSession(InstrumentMetadata.TradingSessions, false))
            {
                if (clause.RootClause == null || uniqueCodes.Add(clause.RootClause))
                {
                    data.Add(record);
                }
            }
        }

        /// <summary>
        /// Blending has to be redone after this. Until a new table is built, NormalizeAsync returns
        /// null. The stored historical response is kept.
        /// </summary>
        public void Reset()
        {
            _blendingService.Reset();
            _blendingTable = null;
            _isBlended = false;
        }

        private bool HistoricalEndDateIsCurrent()
        {
            string endDateStr = null;
            if (_container.HistoricalDefinition is ISummariesDefinition summaryDefinition)
            {
                endDateStr = summaryDefinition.Properties.EndDate;
            }
            else if (_container.HistoricalDefinition is IEventsDefinition eventsDefinition)
            {
                endDateStr = eventsDefinition.Properties.EndDate;
            }

            // With no end date in either definition type, the request is treated as live.
            if (endDateStr == null)
            {
                //Not specified. Assume it is current.
                return true;
            }

            try
            {
                // RoundtripKind honours a trailing Z or offset in the string. A parse failure
                // falls to the catch and counts as not current.
                return DateTime.Parse(endDateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) >= DateTime.UtcNow;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private Task<IDataSetResponse> RequestHistoricalData()
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Requesting Historical Pricing for item: {_container.Instrument}. Definition details: {_container.HistoricalDefinition})");
            }

            return _container.HistoricalDefinition.GetDataAsync(_session);
        }

        /// <summary>
        /// Process the historical request.
        /// </summary>
        /// <returns>An error string if there was a problem. Otherwise returns null.</returns>
        protected virtual async Task<string> ProcessHistoricalRequestAsync()
        {
            // This is virtual, so a subclass can replace the fetch and validation.
            var data = await RequestHistoricalData().ConfigureAwait(false);
            if (!data.IsSuccess || data.Data.IsEmpty)
            {
                var error = "Historical data not available for instrument: " + _container.Instrument;
                logger.Error(data.IsSuccess ? error : $"{error}: {data.HttpStatus}" ?? "");
                return error;
            }

            // The response is stored only when its raw data is an array whose first element is an
            // object. A malformed response during a retry therefore leaves the previously stored
            // data in place.
            if (data.Data.Raw is JArray arr && arr[0] is JObject jObject)
            {
                _historicalData = data;
                return ProcessHistoricalBlending(jObject);
            }
            else
            {
                var error = "Historical data malformed";
                logger.Error($"{error}. Unexpected data found in Historical response: {data.Data.Raw}");
                return error;
            }
        }

        /// <summary>
        /// Process Blending Entry Data
        /// Calculate "Blending_RTL"
        /// </summary>
        protected string ProcessHistoricalBlending(JObject data)
        {
            //build the blending fields
            var blendingPath = "meta.blendingEntry.headers";
            // blendingPath is reassigned before each lookup, so the warning names the element
            // actually missing. If headers are present but data is not, the message names the data
            // path.
            if (data.SelectToken(blendingPath) is JArray fields)
            {
                blendingPath = "meta.blendingEntry.data";
                if (data.SelectToken(blendingPath) is JArray blengingData)
                {
                    //blending data is expected to contain only one row to represent a single historical record
                    if (blengingData[0] is JArray row)
                    {
                        // The table is built from the first data row and the headers, tagged
                        // "RTL".
                        _blendingTable = new TSTable(row, fields, "RTL");
                        return null;
                    }
                }
            }

            logger.Warn($"Blending entry data not found. Cannot find [{blendingPath}] element within Historical response. Rejecting.");
            return "Missing BlendingEntry data";
        }

        /// <summary>
        /// States blended, forced and wait only log. A retry state refetches, rebuilds the table
        /// and blends again recursively; this repeats while the service keeps asking to retry and
        /// each fetch succeeds. A failed refetch returns false. Otherwise the result is true unless
        /// the service's current state is wait.
        /// </summary>
        private async Task<bool> BlendAsync()
        {
            var blendingRtl = _blendingTable.BlendingRtl;
            var bptNum = _container.Summarizer.SeqNumber;
            // Because this value is dynamic, the Blend call is bound at runtime and its result is
            // dynamic too, which is why the result is pattern-checked as BlendingState below.
            dynamic bpQos = GetQos();
            var state = _blendingService.Blend(bpQos, blendingRtl, bptNum);
            if (state is BlendingState bState)
            {
                switch (bState)
                {
                    case BlendingState.blended:
                    case BlendingState.forced:
                    case BlendingState.wait:
                        if (_openTask != null)
                        {
                            logger.Debug($"The item {_container.Instrument} ({_container.Summarizer.Interval}) has a blended state of: {state}");
                        }
                        break;
                    case BlendingState.retry:
                        var error = await ProcessHistoricalRequestAsync().ConfigureAwait(false);
                        if (error == null)
                        {
                            return await BlendAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            return false;
                        }
                }
            }

            return _blendingService.CurrentState != BlendingState.wait;
        }

        private object GetQos()
        {
            // A timeliness value in the first element containing "delayed" in any letter case
            // overrides the definition and yields Qos.delayed.
            if (_historicalData.Data.Raw.SelectToken("[0].qos.timeliness") is { } timeliness)
            {
                if (timeliness.ToString().IndexOf("delayed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Qos.delayed;
                }
            }

            // Without that override, the Qos comes from whichever definition type is present, or
            // null for any other definition.
            return _container.HistoricalDefinition switch
            {
                IEventsDefinition eventsDefinition => eventsDefinition.Properties.Qos,
                ISummariesDefinition definition => definition.Properties.Qos,
                _ => null
            };
        }

        private async Task<bool> IsBlendedAsync()
        {
            if (_blendingTable == null)
            {
                return false;
            }

            // The result is stored so that later NormalizeAsync calls skip blending once it has
            // succeeded.
            _isBlended = await BlendAsync().ConfigureAwait(false);
            return _isBlended;
        }

        /// <summary>
        /// Only explicit disposal releases the metadata and drops references. The finalizer path
        /// only marks the instance as disposed.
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
                    _records = new();
                    _uniqueCodes.Clear();
                    _records = new();
                    _container = null;
                    _rules = null;
                    _historicalData = null;
                    _blendingTable = null;
                }

                disposedValue = true;
            }
        }

        ~RtlHistoricalProcessor()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        void IDisposable.Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Disposal has already run, so the finalizer is suppressed to avoid a second pass.
            GC.SuppressFinalize(this);
        }
    }
}
