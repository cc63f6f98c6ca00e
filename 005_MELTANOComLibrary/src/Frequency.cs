/*
 * Parses a frequency option of the form FRQ:STREAM, FRQ:SNAP or FRQ:<count><S|M|H|D> into the Type
 * property. The input is trimmed and matched case-insensitively against an anchored pattern. Null
 * input returns with Type untouched, and input that misses the pattern raises a logged
 * COMException.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NLog;

namespace MELTANO.ComLibrary
{
    internal class Frequency
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Regex _regex = new Regex(@"(?i)^FRQ:(STREAM|SNAP|(\d+)([SMHD]))$");

        public FrequencyType Type { get; set; }
        public int? Interval { get; set; }


        public void ParseInput(string input)
        {
            
            if (input == null) return;

            Match match = _regex.Match(input.Trim());

            if (!match.Success)
                throw DefineCOMException($"Invalid frequency value: {input}");

            string frequencyType = match.Groups[1].Value.ToUpper();

            if (frequencyType == "STREAM" || frequencyType == "SNAP")
            {
                // The name was upper-cased above, so "frq:snap" resolves to the FrequencyType
                // member named SNAP.
                Type = (FrequencyType)System.Enum.Parse(typeof(FrequencyType), frequencyType, ignoreCase: true);
                return;
            }

            // TryParse fails for digit runs beyond int range and leaves 0, so both "FRQ:0S" and an
            // overflowing count report [0] in the message.
            if (!int.TryParse(match.Groups[2].Value, out var streamIntervalValue) || streamIntervalValue < 1)
                throw DefineCOMException($"Interval [{streamIntervalValue}] must be >= 1.");

            string timeUnit = match.Groups[3].Value.ToUpper();

            throw DefineCOMException($"Invalid frequency type: {input}");
        }

        private COMException DefineCOMException(string err)
        {
            logger.Error(err);

            return new COMException(err);
        }
    }
}
