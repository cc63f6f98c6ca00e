/*
 * Builds one qualifier entry from a JSON object, reading its code, exchange code, action number
 * and optional description. These values are read-only after construction.
 */
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
    /// <summary>The <see cref="QualifierNode"/> class.</summary>
    internal class QualifierNode : IQualifierNode
    {
        #region Readonly fields

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion Readonly fields

        #region Properties

        /// <summary>Gets the code.</summary>
        public string Code { get; }

        /// <summary>Gets the exchange's code.</summary>
        public string ExchangeCode { get; }

        /// <summary>Gets the description.</summary>
        public string Description { get; }

        /// <summary>Gets the action.</summary>
        public int Action { get; }
        #endregion Properties

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="QualifierNode"/> class.</summary>
        /// <param name="node">The <see cref="JObject" />.</param>
        public QualifierNode(JObject node)
        {
            var codeKey = "code";
            var exchangeCodeKey = "exchcode";
            var actionKey = "action";

            // All three keys are required together; if any is missing, Code and ExchangeCode stay
            // null and Action stays 0, and only a warning is logged.
            if (node[codeKey] is JValue code && node[exchangeCodeKey] is JValue exchangeCode && node[actionKey] is JValue action)
            {
                Code = code.ToString();
                ExchangeCode = exchangeCode.ToString();
                // Action text that is not an integer makes ToObject throw.
                Action = action.ToObject<int>();
            }
            else
            {
                logger.Warn($"Failed to extract one of the properties: '{codeKey}', '{exchangeCodeKey}', '{actionKey}' from qualifier: {node}");
            }

            // The description is optional and independent of the required keys.
            if (node["desc"] is JValue description)
            {
                Description = description.ToString();
            }
        }
        #endregion
    }
}
