using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    /// <summary>The <see cref="MarketRuleValueField"/> class.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class MarketRuleValueField : MarketRuleField, IMarketRuleField
    {
        #region Readonly fields

        /// <summary>
        /// Key of the JSON object that describes the FID value to evaluate.
        /// </summary>
        private const string Key = "value";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion Readonly fields

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="MarketRuleValueField"/> class.</summary>
        /// <param name="metadata">The <see cref="IInstrumentMeta" />.</param>
        /// <param name="field">The <see cref="JObject" />.</param>
        public MarketRuleValueField(IInstrumentMeta metadata, JObject field)
            : base(field)
        {
            Qualifiers = metadata.Qualifiers;

            // Value stays null when the key is missing, and GenerateValue would then throw on the
            // null Value.
            if (field?[Key] is JObject valueNode)
            {
                Value = new FidValue(valueNode);
            }
            else
            {
                logger.Warn($"Failed to extract '{Key}' from rule: {field}");
            }
        }
        #endregion Constructors

        #region Properties

        /// <summary>Gets the qualifiers.</summary>
        protected IDictionary<string, IQualifierNode> Qualifiers { get; }

        /// <summary>Gets the value.</summary>
        protected IFidValue Value { get; }

        /// <summary>Gets or sets the qualifier's callback.</summary>
        protected System.Action<int> QualifierCb { get; set; }

        /// <summary>Gets the type of the time.</summary>
        DateTimeType IMarketRuleField.DateTimeType => DateTimeType.None;

        #endregion

        #region Methods

        /// <summary>Generates the value.</summary>
        /// <param name="summarizer">The <see cref="ISummarizer" /> needed for evaluate method.</param>
        /// <param name="qualifierCb">The callback to fulfill.</param>
        /// <returns>The result of evaluation of J value.</returns>
        public JValue GenerateValue(ISummarizer summarizer, System.Action<int> qualifierCb = null)
        {
            QualifierCb = qualifierCb;

            // The evaluated value is returned as is; the callback only receives the qualifier's
            // action as a side effect.
            var retVal = Value.EvalulateValue(summarizer, false);
            // Actions are reported only when a callback is given and the value is a string that
            // names a known qualifier.
            if (qualifierCb != null && retVal?.Value is string qualifier)
            {
                ReportQualifierAction(qualifier.ToString());
            }

            return retVal;
        }

        private void ReportQualifierAction(string qualifier)
        {
            if (Qualifiers.TryGetValue(qualifier, out var qualifierNode))
            {
                QualifierCb?.Invoke(qualifierNode.Action);
            }
        }

        /// <summary>To the string.</summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("{ MarketRuleValueField");
            builder.AppendLine("\tField: " + Field);
            builder.AppendLine($"\tIsQualifier: {IsQualifier}");
            builder.AppendLine($"\tValue1: {Value}");
            builder.AppendLine("}");
            return builder.ToString();
        }
        #endregion
    }
}
