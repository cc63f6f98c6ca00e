/*
 * Base class for market rule fields. It reads the field name from the rule JSON and logs a
 * warning, leaving Field null, when the name is absent or is not a plain value.
 */
using Newtonsoft.Json.Linq;
using NLog;


namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;

internal class MarketRuleField
{
    public enum DateTimeType
    {
        None,
        Date,
        DateTime
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public bool IsQualifier { get; }

    public string Field { get; }

    public MarketRuleField(JObject field)
    {
        string fieldKey = "field";
        if (field[fieldKey] is not JValue fieldName)
        {
            logger.Warn($"Failed to extract '{fieldKey}' from rule: {field}");
        }
        else
        {
            Field = fieldName.ToString();
        }
    }
}
