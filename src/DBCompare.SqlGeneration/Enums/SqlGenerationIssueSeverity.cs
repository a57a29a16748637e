namespace DBCompare.SqlGeneration.Enums;

/// <summary>
/// Identifies how severely a SQL generation issue affects script execution.
/// </summary>
public enum SqlGenerationIssueSeverity
{
    /// <summary>
    /// Identifies a non-blocking problem that should be reviewed before
    /// executing the generated script.
    /// </summary>
    Warning,

    /// <summary>
    /// Identifies a problem for which no executable SQL was generated and which
    /// makes the overall comparison unsafe to execute automatically.
    /// </summary>
    Blocking
}
