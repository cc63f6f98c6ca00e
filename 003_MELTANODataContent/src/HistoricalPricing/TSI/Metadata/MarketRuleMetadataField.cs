/*
 * Turns a market rule field's evaluated value into a qualifier code string tagged with the source
 * field name, such as "CODE[FIELD]". The constructor reads a reference table name, a parse mode
 * and an optional chunk length from the JSON rule. GenerateValue evaluates the inherited Value
 * through the summarizer, and GenerateResult picks one of four processing paths by parse mode.
 * Each path splits or normalises the text, maps each piece through the reference table to a
 * qualifier name, then resolves that name with TryGetQualifierCode against the shared Qualifiers
 * dictionary. The callback stored in QualifierCb at the start of GenerateValue receives the Action
 * of each qualifier found, so it must be set before any lookup runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    /// <summary>The <see cref="MarketRuleMetadataField"/> class.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class MarketRuleMetadataField : MarketRuleValueField, IMarketRuleField
    {
        #region Readonly fields

        /// <summary>The <see cref="Logger" />.</summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved by name from metadata.RulesReferenceData; stays null when the rule lacks the
        /// keys or names an unknown table, and then GenerateValue returns null for every value.
        /// </summary>
        private readonly ReferenceTable _referenceTable = null;
        /// <summary>
        /// Null when the rule lacks tableName or parseMode; GenerateResult then returns null.
        /// </summary>
        private readonly MarketRuleQualifierParseMode? _parseMode = null;

        #endregion Readonly fields

        #region Properties

        /// <summary>Gets a value indicating whether field is qualifier.</summary>
        public bool IsQualifier { get; } = true;

        #endregion Properties

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="MarketRuleMetadataField"/> class.</summary>
        /// <param name="metadata">The <see cref="IInstrumentMeta" />.</param>
        /// <param name="field">The <see cref="JObject" />.</param>
        public MarketRuleMetadataField(IInstrumentMeta metadata, JObject field)
            : base(metadata, field)
        {
            var tableMapKey = "tableName";
            var parseModeKey = "parseMode";

            // Both keys must be present as plain values; if either is missing, neither the table
            // nor the parse mode is set and only a warning is logged.
            if (field[tableMapKey] is JValue tableToken && field[parseModeKey] is JValue parseModeToken)
            {
                if (metadata.RulesReferenceData.TryGetValue(tableToken.ToString(), out var refTable))
                {
                    _referenceTable = refTable;
                }

                // A numeric parse mode maps by the enum's numbers, e.g. 3 gives DataString.
                _parseMode = parseModeToken.ToObject<MarketRuleQualifierParseMode>();
            }
            else
            {
                logger.Warn($"Failed to extract keys: '{tableMapKey}' and/or '{parseModeKey}' from rule: {field}");
            }

            if (field["length"] is JValue length && length.Type != JTokenType.Null)
            {
                Length = length.ToObject<int?>();
                // ".{1,N}" splits text into consecutive chunks of N characters, with a shorter
                // final chunk: with Length 2, "ABCDE" gives "AB", "CD", "E". A dot matches no
                // newline, so newline characters fall outside every chunk. A Length of 0 yields
                // {1,0}, which the regex parser rejects.
                _lengthRegex = new Regex($".{{1,{Length.Value}}}", RegexOptions.Compiled, TimeSpan.FromMilliseconds(1000.0));
            }
        }
        #endregion Constructors

        #region Properties

        /// <summary>Gets the length.</summary>
        public int? Length { get; }

        /// <summary>
        /// Set only together with Length; both tokenizing paths check Length first, so it is
        /// present whenever they use it.
        /// </summary>
        private Regex _lengthRegex { get; }

        #endregion

        #region Methods

        /// <summary>Generates the value.</summary>
        /// <param name="summarizer">The <see cref="ISummarizer" /> needed for evaluate method.</param>
        /// <param name="qualifierCb">The callback to fulfill.</param>
        /// <returns>The result of evaluation of J value.</returns>
        public JValue GenerateValue(ISummarizer summarizer, Action<int> qualifierCb = null)
        {
            JValue retVal = null;
            // Stored before evaluation so that TryGetQualifierCode, further down the call chain,
            // can report actions; passing null clears the callback left by a previous call.
            QualifierCb = qualifierCb;

            var evaluatedValue = this.Value.EvalulateValue(summarizer, false);
            if (evaluatedValue != null && _referenceTable != null)
            {
                // The bracketed suffix is the FID entry's name, or "USER" when the value has no
                // FID entry.
                retVal = GenerateResult(evaluatedValue, this.Value.FidEntry == null ? "USER" : this.Value.FidEntry.Name);
            }

            return retVal;
        }
        private JValue GenerateResult(JValue value, string fname)
        {
            JValue retVal = null;
            // A null or unlisted parse mode falls through and yields null.
            if (_parseMode != null)
            {
                switch (_parseMode)
                {
                    case MarketRuleQualifierParseMode.DataString:
                        retVal = ProcessValueForDataString(value, fname);
                        break;
                    case MarketRuleQualifierParseMode.DataNumberedFields:
                        retVal = ProcessValueForDataNumberedFields(value, fname);
                        break;
                    case MarketRuleQualifierParseMode.DataNumeric:
                        retVal = ProcessValueForDataNumeric(value, fname);
                        break;
                    case MarketRuleQualifierParseMode.DataAnonFields:
                        retVal = ProcessValueForDataAnonFields(value, fname);
                        break;
                }
            }

            return retVal;
        }
        private JValue ProcessValueForDataString(JValue value, string fname)
        {
            JValue retVal = null;
            var sValue = value.ToString();
            // For enumerated FIDs, the value is parsed as an integer and turned into enum text by
            // the FID itself, bypassing the reference table: "5" mapping to "X" gives "X[NAME]".
            // Non-integer text, or blank or whitespace-only enum text, yields null.
            if (Value.FidEntry != null && Value.FidEntry.IsEnum)
            {
                if (int.TryParse(sValue, out var iValue))
                {
                    if (Value.FidEntry.TryGetValue(iValue, out var qValue))
                    {
                        if (qValue.Trim().Length > 0)
                        {
                            retVal = new JValue(qValue + "[" + fname + "]");
                        }
                    }
                }
            }
            else
            {
                // Otherwise, the whole text is the reference table key, and the table value is a
                // qualifier name that is resolved to a code.
                if (_referenceTable.TryGetValue(sValue, out var qualifier))
                {
                    if (TryGetQualifierCode(qualifier, out var code))
                    {
                        retVal = new JValue(code + "[" + fname + "]");
                    }
                }
            }

            return retVal;
        }
        private JValue ProcessValueForDataNumberedFields(JValue value, string fname)
        {
            JValue retVal = null;
            // Tokenizing needs Length because the chunking regex exists only when it is set.
            if (Length != null)
            {
                var sValue = GenerateFixedLengthTokens(value.ToString());
                if (sValue != null)
                {
                    retVal = new JValue(sValue + "[" + fname + "]");
                }
            }

            return retVal;
        }
        private JValue ProcessValueForDataNumeric(JValue value, string fname)
        {
            JValue retVal = null;
            var sValue = GenerateNumeric(value.ToString());
            if (sValue != null)
            {
                retVal = new JValue(sValue + "[" + fname + "]");
            }

            return retVal;
        }
        private JValue ProcessValueForDataAnonFields(JValue value, string fname)
        {
            JValue retVal = null;
            if (Length != null)
            {
                var sValue = GeneratePreFixedTokens(value.ToString());
                if (sValue != null)
                {
                    retVal = new JValue(sValue + "[" + fname + "]");
                }
            }

            return retVal;
        }

        private string GeneratePreFixedTokens(string value)
        {
            var matches = _lengthRegex.Matches(value);
            if (matches.Count > 0)
            {
                var builder = new StringBuilder();
                // Chunks are looked up exactly as cut, with no position prefix. Codes of matched
                // chunks are concatenated and unmatched chunks are skipped.
                foreach (Match m in matches.Cast<Match>())
                {
                    if (_referenceTable.TryGetValue(m.ToString(), out var qualifier))
                    {
                        if (TryGetQualifierCode(qualifier, out var code))
                        {
                            builder.Append(code);
                        }
                    }
                }

                return builder.Length > 0
                    ? builder.ToString()
                    : null;
            }

            return null;
        }

        private string GenerateFixedLengthTokens(string value)
        {
            var matches = _lengthRegex.Matches(value);
            if (matches.Count > 0)
            {
                var builder = new StringBuilder();
                for (var i = 0; i < matches.Count; i++)
                {
                    // Keys carry the 1-based chunk position: with Length 2, "ABCD" looks up "1_AB"
                    // and "2_CD". Matching codes are concatenated in order, and the result is null
                    // if none match.
                    var lengthToken = $"{i + 1}_{matches[i].ToString()}";
                    if (_referenceTable.TryGetValue(lengthToken, out var qualifier))
                    {
                        if (TryGetQualifierCode(qualifier, out var code))
                        {
                            builder.Append(code);
                        }
                    }
                }

                return builder.Length > 0
                    ? builder.ToString()
                    : null;
            }
            
            return null;
        }

        private string GenerateNumeric(string value)
        {
            // Keeps only digits and dots, so "-12.5%" becomes "12.5" and the sign is dropped.
            var sValue = RemoveNonNumericChars(value);
            if (sValue.Length > 0)
            {
                try
                {
                    // Text such as "1.2.3" fails to parse; that exception and an out-of-range
                    // Int32 conversion are caught and logged, giving null.
                    var dValue = double.Parse(sValue);
                    // Convert.ToInt32 rounds to the nearest integer, with ties going to even:
                    // "2.5" looks up "2" and "3.5" looks up "4".
                    if (_referenceTable.TryGetValue(Convert.ToInt32(dValue).ToString(), out var qualifier))
                    {
                        if (TryGetQualifierCode(qualifier, out var code))
                        {
                            return code;
                        }
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception.ToString());
                }
            }

            return null;
        }

        private static string RemoveNonNumericChars(string value)
        {
            var builder = new StringBuilder();
            foreach(var c in value)
            {
                if ((c >= '0' && c <= '9') || c == '.')
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        private bool TryGetQualifierCode(string qualifier, out string code)
        {
            code = null;
            if (Qualifiers.TryGetValue(qualifier, out var qualifierNode))
            {
                // The callback fires as soon as the qualifier is found, even when the enum path
                // below then yields no code.
                QualifierCb?.Invoke(qualifierNode.Action);

                var qualifierSplit = qualifierNode.Code.Split('_');
                // Takes the part after the first underscore: "A_B" gives "B", "A_B_C" gives "B",
                // and "AB" with no underscore stays "AB".
                var qualifierSplitCode = (qualifierSplit.Length > 1)? qualifierSplit[1]: qualifierSplit[0];
                if (Value.FidEntry != null && Value.FidEntry.IsEnum)
                {
                    // For enumerated FIDs, the code is the FID's enum text for the qualifier's
                    // exchange code; a non-integer exchange code returns false.
                    if (int.TryParse(qualifierNode.ExchangeCode, out var qualifierCode))
                    {
                        return Value.FidEntry.TryGetValue(qualifierCode, out code);
                    }

                    return false;
                }
                else
                {
                    code = qualifierSplitCode;
                }
            }

            // True only when a code was produced.
            return code != null;
        }
        #endregion Methods

        #region Enumerations

        /// <summary>The <see cref="MarketRuleQualifierParseMode" /> enumeration.</summary>
        public enum MarketRuleQualifierParseMode
        {
            /// <summary>Qualifier value is numeric.</summary>
            DataNumeric = 0,

            /// <summary>Qualifier value is split into fixed-length tokens, each mapped to a code; codes are concatenated.</summary>
            DataAnonFields = 1,

            /// <summary>Qualifier value is split into numbered fixed-length tokens, each mapped to a code; codes are concatenated.</summary>
            DataNumberedFields = 2,

            /// <summary>Qualifier value is a string that is mapped to specific EnumeratedValue.</summary>
            DataString = 3
        }
        #endregion
    }
}
