namespace MELTANO.Data.Plugins.Core.Enums;

/// <summary>
/// Enum representing the different field engine types setting.
/// </summary>
public enum FieldEngineType
{
    /// <summary>
    /// Shortname rule engine fields will be auto-applied.
    /// </summary>
    ConsolidatedFields,

    /// <summary>
    /// Ripple rule engine fields will be auto-applied.
    /// </summary>
    RippleFields,

    /// <summary>
    /// No field engine fields will be auto-applied.
    /// </summary>
    None
}
