/*
 * Converts a "key=value key=value" string into a JObject of string values and rejects any leftover
 * text that is not a pair.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NLog;
using Newtonsoft.Json.Linq;

namespace MELTANO.ComLibrary
{
    class Parameters
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        public JObject ParseInput(string parameters)
        {
            // Keys and values are runs of non-whitespace around "=": "a=1 b = 2" gives a→1 and
            // b→2.
            var validParis = Regex.Matches(parameters, @"(\S+)\s*=\s*(\S+)").Cast<Match>().Select(m => new Tuple<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();
            // Splitting on the pairs leaves the text between them; any non-blank remainder, such
            // as "c" in "a=1 c", is reported.
            var invalidPairs = Regex.Split(parameters, @"(\S+\s*=\s*\S+)").Select(pair => pair.Trim()).Where(pair => !string.IsNullOrWhiteSpace(pair) && !Regex.IsMatch(pair, @"\S+\s*=\s*\S+")).ToList();
            if (invalidPairs.Any())
            {
                throw DefineCOMException($"Invalid parameters specification. Invalid format for pairs: {string.Join(", ", invalidPairs)}");
            }
            // Every value is written as a JSON string.
            return JObject.Parse("{" + string.Join(",", validParis.Select(pair => "\"" + pair.Item1 + "\":\"" + pair.Item2 + "\"")) + "}");
        }
        
        private COMException DefineCOMException(string err)
        {
            logger.Error(err);
            return new COMException(err);
        }
    }
}
