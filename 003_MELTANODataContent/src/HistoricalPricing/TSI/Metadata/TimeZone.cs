/*
 * Holds one exchange time zone's standard offset, its summer offset and its summer-time window,
 * and works out which offset applies at the current moment. ExchangeTimeZoneOffset reads the clock
 * on every access, so the result can change between calls. ToString renders the settings and the
 * window bounds as readable dates.
 */
using System;
using System.Text;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    /// <summary>The <see cref="TimeZone"/> class.</summary>
    internal class TimeZone : ITimeZone
    {
        #region Readonly fields

        /// <summary>
        /// The Unix epoch in UTC; SummerStart and SummerEnd are read as milliseconds counted from
        /// it.
        /// </summary>
        private readonly DateTime _epochDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #endregion Readonly fields

        #region Properties

        /// <summary>Gets the short name.</summary>
        public string ShortName { get; set; }

        /// <summary>Gets the long name.</summary>
        public string LongName { get; set; }

        /// <summary>Gets the GMT offset.</summary>
        public int GmtOffset { get; set; }

        /// <summary>Gets a value indicating whether has summer time.</summary>
        public bool HasSummerTime { get; set; }

        /// <summary>Gets the summer offset.</summary>
        public int SummerOffset { get; set; }

        /// <summary>Gets the summer start.</summary>
        public long SummerStart { get; set; }

        /// <summary>Gets the summer end.</summary>
        public long SummerEnd { get; set; }

        /// <summary>Gets timezone offset.</summary>
        public int ExchangeTimeZoneOffset
        {
            get
            {
                var realOffset = this.GmtOffset;
                if (this.HasSummerTime)
                {
                    // Current UTC time is shifted by GmtOffset minutes, so the window is compared
                    // in the exchange's standard local time: with GmtOffset 60 at 12:00 UTC, the
                    // compared time is 13:00.
                    var now = (long)(DateTime.UtcNow.AddMinutes(this.GmtOffset) - _epochDate).TotalMilliseconds;
                    // Both bounds are inclusive; a window whose SummerStart is after SummerEnd
                    // never matches.
                    if (now >= this.SummerStart && now <= this.SummerEnd)
                    {
                        // SummerOffset replaces GmtOffset rather than being added to it.
                        realOffset = this.SummerOffset;
                    }
                }

                return realOffset;
            }
        }
        #endregion Properties

        #region Methods

        /// <summary>To the string.</summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("{");
            builder.AppendLine("\tShortName: " + this.ShortName);
            builder.AppendLine("\tLongName: " + this.LongName);
            builder.AppendLine($"\tGmtOffset: {this.GmtOffset} minutes");
            builder.AppendLine($"\tHasSummerTime: {this.HasSummerTime}");
            if (this.HasSummerTime)
            {
                // Milliseconds since the epoch are converted back to UTC dates for display.
                builder.AppendLine($"\tSummerStart: {_epochDate.AddMilliseconds(this.SummerStart)}");
                builder.AppendLine($"\tSummerEnd: {_epochDate.AddMilliseconds(this.SummerEnd)}");
                builder.AppendLine($"\tSummerOffset: {this.SummerOffset} minutes");
            }

            builder.AppendLine($"\tExchangeTimeZoneOffset: {this.ExchangeTimeZoneOffset / 60000} minutes");
            builder.AppendLine("}");
            return builder.ToString();
        }
        #endregion
    }
}
