/*
 * Loads the metadata a historical-pricing request needs: a FID dictionary and global metadata kept
 * for the whole process in static fields, then new instrument metadata on each call.
 * LoadMetadataAsync runs the two shared loads first, in that order, and then builds the instrument
 * metadata. Both shared loads go through one semaphore and build only while their field is null.
 * On failure they clear the field, so a later call retries.
 */
using System.Threading.Tasks;
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;
using MELTANO.Data.Core;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal sealed class Rules : IRules
    {
        // These fields are retrieved once and used for the session
        public static IGlobalMeta GlobalMeta;
        public static IFidDictionary FidDictionary;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read once when the type is initialized, so a later change to the logger's level is not
        /// seen here.
        /// </summary>
        public static readonly bool IsTraceEnabled = logger.IsTraceEnabled;
        /// <summary>
        /// It has a count of one and is shared by both shared loaders. At most one of them runs at
        /// a time, and a second caller waits for the first to finish before it checks the field.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);
        [System.Flags]
        public enum TsRecordType
        {
            None = 0,
            Tas = 1,
            Taq = 2,
            Correction = 4,
            Summary = 8,
            TasAuction = 100,
            TasMarketCondition = 101,
            TasSettlementPrice = 102,
            // Masks of the clause record types a stream summarizes: trades, quotes and day summaries
            // for daily-or-longer bars; trades and quotes for intraday bars and events.
            Intraday = Tas | Taq | Summary,
            /// <summary>
            /// As bit masks, Intraday is 1|2|8 = 11 and NonDated is 1|2 = 3.
            /// </summary>
            NonDated = Tas | Taq,
        }

        public async Task<IInstrumentMeta> LoadMetadataAsync(IHistoricalContainer container, ISession session, Summaries.Interval interval)
        {
            // True only when trace logging is on and the metadata-trace setting is left false. In
            // that case Log.Level drops to Debug for the two shared loads and returns to Trace
            // before the instrument load.
            var traceEnabled = IsTraceEnabled && !session.ConfigDb.ApiParam("data.historical-pricing.enable-metadata-trace", false);

            // Turn off trace logging as it is very verbose for metadata
            if (traceEnabled)
            {
                Log.Level = LogLevel.Debug;
            }

            await LoadDictionaryAsync(session).ConfigureAwait(false);
            await LoadGlobalAsync(session).ConfigureAwait(false);

            // Reset trace logging
            if (traceEnabled)
            {
                Log.Level = LogLevel.Trace;
            }

            return await LoadInstrumentAsync(session, container, interval).ConfigureAwait(false);
        }

        private static async Task LoadDictionaryAsync(ISession session)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked inside the semaphore, so concurrent first calls load the dictionary only
                // once; later calls return without doing any work.
                if (FidDictionary == null)
                {
                    FidDictionary = new FidDictionary(new Metadata.Dictionaries.FidDefinition(session));
                    await FidDictionary.LoadDictionaryAsync().ConfigureAwait(false);
                }
            }
            catch (System.Exception ex)
            {
                logger.Warn(ex, "Failed to load the FID Dictionary");
                FidDictionary = null; // Ensure we retry
                throw;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private static async Task LoadGlobalAsync(ISession session)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (GlobalMeta == null)
                {
                    GlobalMeta = new GlobalMeta();
                    await GlobalMeta.LoadMetaDataAsync(session).ConfigureAwait(false);
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "Failed to retrieve Global Metadata");
                GlobalMeta = null; // Ensure we retry
                throw;
            }
            finally
            {
                _semaphore.Release();
            }

        }

        /// <summary>
        /// Builds a new InstrumentMeta on each call with no caching; failures are logged and
        /// rethrown to the caller.
        /// </summary>
        private async Task<IInstrumentMeta> LoadInstrumentAsync(
            ISession session,
            IHistoricalContainer container,
            Summaries.Interval interval)
        {
            try
            {
                var meta = new InstrumentMeta();
                await meta.LoadMetaDataAsync(session, container, interval).ConfigureAwait(false);
                return meta;
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "Failed to retrieve Instrument Metadata");
                throw;
            }
        }
    }
}
