/*
 * Parses the GetData option string into a row limit and a sort text. Each word, with an optional
 * ':' and a value that has no spaces, is looked up in a case-sensitive table of handlers. Names
 * not in the table are ignored. A known name with a missing or bad value raises a logged
 * COMException. Both results are cleared at the start of every parse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using meltano.vba.net48.Session;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using static MELTANO.Data.Content.SearchService.Search;

namespace MELTANO.ComLibrary
{
    internal class SearchParameters
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDictionary<string, Action<string>> _processors;
        /// <summary>
        /// Example: 'NBROWS:25 SORT:Name:asc' matches 'NBROWS' with '25' and 'SORT' with
        /// 'Name:asc', since a value runs on to the next whitespace.
        /// </summary>
        private readonly Regex _regex = new Regex(@"(\w+)(?::(\S+))?");

        public uint? Count { get; private set; }
        public string Sort { get; private set; }

        public SearchParameters()
        {
            _processors = new Dictionary<string, Action<string>>
            {
                { "NBROWS", ProcessNbRows },
                { "SORT", ProcessSort }
            };
        }

        public void ParseInput(string input)
        {
            Clear();

            foreach (Match match in _regex.Matches(input))
            {
                string parameterName = match.Groups[1].Value;
                // Group 2 always exists, so an absent value arrives here as an empty string, not
                // null.
                string parameterValue = match.Groups.Count > 2 ? match.Groups[2].Value : null;

                if (_processors.TryGetValue(parameterName, out Action<string> action))
                {
                    action(parameterValue);
                }
            }
        }

        private void Clear()
        {
            Count = null;
            Sort = null;
        }

        private void ProcessNbRows(string value)
        {
            if (uint.TryParse(value, out uint count))
            {
                Count = count;
            }
            else
            {
                // 'NBROWS' alone reports Missing; 'NBROWS:-5' or 'NBROWS:ten' reports Invalid.
                throw DefineCOMException("Error: " + (string.IsNullOrWhiteSpace(value) ? "Missing" : "Invalid") + " NBROWS value '" + value + "'.");
            }
        }

        private void ProcessSort(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                Sort = value;
            }
            else
            {
                throw DefineCOMException("Error: Missing SORT value '" + value + "'.");
            }
        }

        private COMException DefineCOMException(string err)
        {
            logger.Error(err);
            return new COMException(err);
        }
    }
}
