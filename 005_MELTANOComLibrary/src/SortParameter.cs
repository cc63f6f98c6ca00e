/*
 * Splits a sort text into a property name and a direction normalised to 'asc' or 'desc'. RDPSearch
 * passes in the SORT value from SearchParameters and joins the two parts into the search order. A
 * text that does not fit the pattern leaves both properties null.
 */
using System;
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
    /// <summary>
    /// Optional parameter for RDP Search.
    /// RDP Search setting used to sort the results. Format: "SortProperty:asc|desc"
    /// </summary>
    internal class SortParameter
    {
        /// <summary>
        /// Anchored to the whole input, so there is at most one match. The direction is
        /// case-insensitive and may be shortened, e.g. 'Price:D', and the property may hold only
        /// word characters.
        /// </summary>
        private readonly Regex _regex = new Regex(@"^(?<Property>\w+)(?::(?<SortDirection>(?i)asc|desc|a|d))?$");
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public string Property { get; private set; }
        public string SortDirection { get; private set; }

        public void ParseInput(string input)
        {
            // Clearing first stops a failed match from leaving values from an earlier parse.
            Clear();

            foreach (Match match in _regex.Matches(input))
            {
                string property = match.Groups[nameof(Property)].Value;
                string sortDirection = match.Groups[nameof(SortDirection)].Value;

                ProcessSort(property, sortDirection);
            }
        }

        private void Clear()
        {
            Property = null;
            SortDirection = null;
        }

        private void ProcessSort(string property, string sortDirection)
        {
            if (!string.IsNullOrWhiteSpace(property))
            {
                Property = property;

                if (!string.IsNullOrWhiteSpace(sortDirection))
                {
                    // Maps 'a' or 'asc' and 'd' or 'desc', after lowering, to the full words; with
                    // no direction text, SortDirection stays null.
                    SortDirection = sortDirection.ToLower() switch
                    {
                        "a" or "asc" => "asc",
                        "d" or "desc" => "desc",
                        _ => null
                    };

                    if (SortDirection is null)
                    {
                        throw DefineCOMException("Error: Invalid SORT order '" + sortDirection + "'.");
                    }
                }
            }
        }

        private COMException DefineCOMException(string err)
        {
            logger.Error(err);
            return new COMException(err);
        }
    }
}
