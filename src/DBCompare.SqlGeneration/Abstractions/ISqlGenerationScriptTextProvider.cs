using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;

namespace DBCompare.SqlGeneration.Abstractions;

/// <summary>
/// Provides the human-readable texts that SQL generators embed in generated
/// SQL scripts and script-related comments.
/// </summary>
public interface ISqlGenerationScriptTextProvider
{
    /// <summary>
    /// Gets the title placed at the beginning of a generated schema change
    /// script.
    /// </summary>
    string ScriptTitle { get; }

    /// <summary>
    /// Returns the target database banner.
    /// </summary>
    /// <param name="quotedDatabaseName">
    /// Already quoted target database name provided by the SQL generator.
    /// </param>
    string FormatTargetDatabase(string quotedDatabaseName);

    /// <summary>
    /// Gets the text reminding users to review a generated script before
    /// executing it.
    /// </summary>
    string ReviewBeforeExecution { get; }

    /// <summary>
    /// Gets the text shown in the generated script's compatibility notice.
    /// </summary>
    string CurrentLimitationsNotice { get; }

    /// <summary>
    /// Gets the heading displayed above commented placeholder entries for
    /// comparison operations that could not be rendered.
    /// </summary>
    string UngeneratedChangesTitle { get; }

    /// <summary>
    /// Returns the commented placeholder displayed for an operation
    /// that could not be rendered into executable SQL.
    /// </summary>
    /// <param name="operation">Comparison operation that was not rendered.</param>
    string FormatBlockedOperation(SchemaChangeOperation operation);

    /// <summary>
    /// Gets the placeholder displayed when no executable SQL statements were
    /// generated.
    /// </summary>
    string NoExecutableStatements { get; }

    /// <summary>
    /// Returns the display text used for a schema change risk level.
    /// </summary>
    /// <param name="risk">Schema change risk level to display.</param>
    string GetRiskText(SchemaChangeRisk risk);

    /// <summary>
    /// Returns a user-facing explanation for a schema comparison operation.
    /// </summary>
    /// <param name="operation">Comparison operation to describe.</param>
    string GetOperationDescription(SchemaChangeOperation operation);
}
