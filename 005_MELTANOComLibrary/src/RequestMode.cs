/*
 * Parses a request option string such as "NBROWS:10 INTERVAL:1D" into Count, Interval, Timezone
 * and Gridformat. Construction and Clear null the first three and reload Timezone from
 * HistoricalPricing.DefaultTimezone in the workspace library config. ParseInput first runs each
 * KEY:value pair through a dispatch table whose processors store the value or throw. It then
 * checks every space-separated token against those matches, so stray text is rejected. All errors
 * surface as COMExceptions that are logged first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.ComLibrary
{
    internal class RequestMode
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDictionary<string, Action<string>> _processors;

        /// <summary>
        /// Allows spaces around the colon, so "NBROWS : 10" is one pair; the value part cannot be
        /// empty because \S+ needs at least one character.
        /// </summary>
        private readonly Regex _keyValueRegex = new Regex(@"(\w+)\s*:\s*(\S+)", RegexOptions.Compiled);

        public int? Count { get; private set; }

        public string Interval { get; private set; }

        public string Timezone { get; private set; }

        public string Gridformat { get; private set; }

        public RequestMode()
        {
            _processors = new Dictionary<string, Action<string>>
            {
                {"NBROWS", ProcessNbRows },
                {"INTERVAL", ProcessInterval },
                {"TIMEZONE", ProcessTimezone },
                {"GRIDFORMAT", ProcessGridformat }
            };

            Clear();
        }

        public void ParseInput(string input)
        {
            var inputMatches = _keyValueRegex.Matches(input);

            foreach (Match match in inputMatches)
            {
                var key = match.Groups[1].Value;
                var value = match.Groups[2].Value;

                if (_processors.TryGetValue(key, out Action<string> processor))
                {
                    processor(value);
                }
                else
                {
                    // Unknown keys are errors here, and the dictionary compares keys
                    // case-sensitively, so "nbrows:5" fails with Invalid Request.
                    throw DefineCOMException("Error: Invalid Request: '" + key + "'.");
                }
            }

            var tokens = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in tokens)
            {
                // This uses containment, not equality. In "NBROWS : 10", the tokens "NBROWS", ":"
                // and "10" all lie inside the single match. In "NBROWS 10" there is no match, so
                // it fails on "NBROWS". Processors have already run by this point, so a syntax
                // error can leave earlier values set.
                if (!inputMatches.Cast<Match>().Any(m => m.Value.Contains(token)))
                    throw DefineCOMException("Error: Invalid syntax: '" + token + "'. Expected format is " + token + ":<value>.");
            }
        }

        public void Clear()
        {
            Count = null;
            Interval = null;
            Gridformat = null;

            SetDefaultTimezone();
        }

        public void SetDefaultTimezone()
        {
            JToken jToken = WorkspaceConfig.LibraryConfig.SelectToken(@"HistoricalPricing.DefaultTimezone");

            // When the config has no such entry, Timezone keeps whatever value it held before.
            if (jToken != null)
            {
                Timezone = jToken.ToString();
            }
        }

        private void ProcessNbRows(string value)
        {
            // Any int is accepted, including zero or negatives; text such as "abc" takes the
            // Invalid branch below.
            if (int.TryParse(value, out int count))
            {
                Count = count;
                return;
            }

            throw DefineCOMException("Error: " + (string.IsNullOrWhiteSpace(value) ? "Missing" : "Invalid") + " NBROWS value '" + value + "'.");
        }

        private void ProcessInterval(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                Interval = value;
                return;
            }

            throw DefineCOMException("Error: Missing INTERVAL value '" + value + "'.");
        }

        private void ProcessTimezone(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                Timezone = value;
                return;
            }

            throw DefineCOMException("Error: Missing TIMEZONE value '" + value + "'.");
        }

        private void ProcessGridformat(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                Gridformat = value;
                return;
            }

            throw DefineCOMException("Error: Missing GRIDFORMAT value '" + value + "'.");
        }

        private COMException DefineCOMException(string err)
        {
            logger.Error(err);

            return new COMException(err);
        }
    }
}
