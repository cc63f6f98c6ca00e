/*
 * Parses a display option string into Sort and Null settings. ParseInput scans the text for KEY or
 * KEY:value tokens, looks each key up in a dispatch table and runs the matching processor. Each
 * processor stores a non-blank value or throws a COMException after logging it. Keys without a
 * processor are skipped silently, and parsed values persist across calls until Clear.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NLog;

namespace MELTANO.ComLibrary
{
    internal class DisplayMode
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDictionary<string, Action<string>> _processors;

        /// <summary>
        /// Matches a word optionally followed by a colon and non-space text, so "SORT:DESC NULL:NA"
        /// yields SORT→DESC and NULL→NA; a word like "foo" or "sort" also matches but finds no
        /// processor.
        /// </summary>
        private readonly Regex _regex = new Regex(@"(\w+)(?::(\S+))?");

        public string Sort { get; private set; }

        public string Null { get; private set; }

        public DisplayMode()
        {
            _processors = new Dictionary<string, Action<string>>
            {
                {"SORT", ProcessSort },
                {"NULL", ProcessNull }
            };
        }

        public void ParseInput(string input)
        {
            foreach (Match match in _regex.Matches(input))
            {
                var key = match.Groups[1].Value;
                // This pattern always has three groups, so a bare "SORT" passes an empty string
                // rather than null and its processor throws the Missing error.
                var value = match.Groups.Count > 2 ? match.Groups[2].Value : null;

                if (_processors.TryGetValue(key, out Action<string> processor))
                {
                    processor(value);
                }
            }
        }

        public void Clear()
        {
            Sort = null;
        }

        private void ProcessSort(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                Sort = value;
                return;
            }

            throw DefineCOMException("Error: Missing SORT value '" + value + "'.");
        }

        private void ProcessNull(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                Null = value;
                return;
            }

            throw DefineCOMException("Error: Missing NULL value '" + value + "'.");
        }

        private COMException DefineCOMException(string err)
        {
            logger.Error(err);

            return new COMException(err);
        }
    }
}
