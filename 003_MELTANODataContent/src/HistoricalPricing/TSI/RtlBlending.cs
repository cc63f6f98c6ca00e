
/*
 * Decides whether historical time-series data can be joined to a live stream by comparing the
 * historical record's RTL with the streaming message's sequence number. The public Blend stores
 * each result in _currentBlendingState, and the next call reads it back: a gap that follows a wait
 * is accepted as blended instead of being retried. Reset clears that stored state.
 */
using Newtonsoft.Json.Linq;

using NLog;

using static MELTANO.Data.Content.HistoricalPricing.TSI.Summarizer;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

namespace MELTANO.Data.Content.HistoricalPricing.TSI
{
    internal sealed class RtlBlending : IRtlBlending
    {
        #region Fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IHistoricalContainer _container;
        /// <summary>
        /// Works out to 64535. Gaps at or above it are read as a 16-bit sequence counter that has
        /// wrapped, not as the stream being far ahead.
        /// </summary>
        private const ushort Threshhold = 65535 - 1000;
        private const int RetryMax = 2;
        /// <summary>
        /// Each retry check increments this counter, and Reset does not clear it, so the retry
        /// budget counts every call on this instance.
        /// </summary>
        private int _retryCnt;
        /// <summary>
        /// Holds the previous call's outcome, which the private methods read before the public
        /// Blend overwrites it.
        /// </summary>
        private BlendingState _currentBlendingState;

        #endregion

        public BlendingState CurrentState { get => _currentBlendingState; }

        #region Constructor

        public RtlBlending(IHistoricalContainer container)
        {
            _container = container;
        }

        #endregion

        public BlendingState Blend(Qos? qualityOfService, int? rtl, JValue msgSeqNum)
        {
            // Delayed quality of service skips all sequence checks and forces blending.
            _currentBlendingState = qualityOfService == Qos.delayed
                                ? BlendingState.forced
                                : Blend(rtl, msgSeqNum);
            return _currentBlendingState;
        }

        private BlendingState Blend(int? rtl, JValue msgSeqNum)
        {
            // A missing RTL or a missing sequence number cannot be compared, so blending is
            // forced.
            if (verifyRtl(rtl, msgSeqNum) == false)
                return BlendingState.forced;

            var seqNum = msgSeqNum.ToObject<int>();

            // The historical side matches when the stream is exactly one past the RTL. For
            // example, RTL 100 with stream 101 gives a diff of 1, which blends.
            var diff = seqNum - rtl;

            // A stream at or behind the RTL (for example, RTL 100 with stream 98) waits for the
            // stream to advance.
            if (diff <= 0)
            {
                if (_currentBlendingState != BlendingState.wait && logger.IsEnabled(LogLevel.Debug))
                    logger.Debug($"TSI Blending: Waiting for streaming to catch up: {_container.Instrument} ({_container.Summarizer.Interval}).  Historical: {rtl} Stream: {seqNum}");

                return BlendingState.wait;
            }

            if (diff == 1)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.Debug($"TSI Blending: Successfully blended {_container.Instrument} ({_container.Summarizer.Interval}).  Historical: {rtl} Stream: {seqNum}");

                return BlendingState.blended;
            }

            return ReportRetryOrForceBlending(diff.Value, rtl, seqNum);
        }

        private BlendingState ReportRetryOrForceBlending(int diff, int? rtl, int seqnum)
        {
            // For example, RTL 100 with stream 150 gives a diff of 49, below the threshold, so it
            // is a real gap rather than a rollover.
            if (diff < Threshhold)//rollover is not an option
            {
                // A gap right after a wait means the stream moved past the RTL while waiting, so
                // the gap is accepted.
                if (_currentBlendingState == BlendingState.wait)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                        logger.Debug($"TSI Blending: Successfully blended {_container.Instrument} ({_container.Summarizer.Interval}). Historical: {rtl} Stream: {seqnum}");
                    return BlendingState.blended;
                }

                // Post-increment makes the checks against 0 and 1 return retry, and the third such
                // gap returns forced.
                if (_retryCnt++ < RetryMax)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                        logger.Debug($"TSI Blending: Streaming ahead for {_container.Instrument} ({_container.Summarizer.Interval}). Historical: {rtl} Stream: {seqnum}.  Retry attempt for new Historical");
                    return BlendingState.retry;
                }

                if (logger.IsEnabled(LogLevel.Debug))
                    logger.Debug($"TSI Blending: Forced blending - streaming ahead for {_container.Instrument} ({_container.Summarizer.Interval}).  Historical: {rtl} Stream: {seqnum}.  Exhausted Historical retries.");

                return BlendingState.forced;
            }

            //wait for streaming to catch up, possible rollover.
            if (logger.IsEnabled(LogLevel.Debug))
                logger.Debug($"TSI Blending: Rollover detected for {_container.Instrument} ({_container.Summarizer.Interval}). Waiting for streaming to catch up.  Historical: {rtl} Stream: {seqnum}");
            // For example, RTL 10 with stream 64600 gives a diff of 64590, which is treated as a
            // rollover and waits.
            return BlendingState.wait;
        }

        public void Reset()
        {
            _currentBlendingState = BlendingState.None;
        }

        /// <summary>
        /// Logs a warning naming the missing field before the caller forces blending.
        /// </summary>
        private bool verifyRtl(int? rtl, JValue msgSeqNum)
        {
            if (rtl is null)
            {
                logger.Warn($"TSI Blending: Forced blending {_container.Instrument} ({_container.Summarizer.Interval}) - malformed historical msg.  Missing RTL.");
                return false;
            }

            if (msgSeqNum is null)
            {
                logger.Warn($"TSI Blending: Forced blending {_container.Instrument} ({_container.Summarizer.Interval})- malformed streaming msg missing SeqNumber.");
                return false;
            }

            return true;
        }
    }
}
