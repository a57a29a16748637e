/*
 * Records one problem found while rendering a planned schema change: its severity, the affected
 * operation, a message for display, and whether that message is written into the script as a SQL
 * comment. Instances are immutable. IsBlocking is true only for the Blocking severity, so a
 * Warning never counts as blocking.
 */
using DBCompare.Core.Comparison;
using DBCompare.SqlGeneration.Enums;

namespace DBCompare.SqlGeneration.Models;

/// <summary>
/// Describes a planned comparison operation that could not be rendered safely.
/// </summary>
public sealed class SqlGenerationIssue
{
    /// <summary>
    /// Initializes a new issue.
    /// </summary>
    /// <param name="severity">Severity of the problem.</param>
    /// <param name="operation">Planned operation affected by the issue.</param>
    /// <param name="message">Explanation for the connected application.</param>
    /// <param name="includeMessageInScript">
    /// Indicates whether the message should be emitted as a SQL comment.
    /// The script generator can disable this if it writes a broader warning
    /// section before the generated statements.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="operation" /> is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="message" /> is null, empty, or whitespace.
    /// </exception>
    public SqlGenerationIssue(
        SqlGenerationIssueSeverity severity,
        SchemaChangeOperation operation,
        string message,
        bool includeMessageInScript = true)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // This runs after the operation check, so a call with both a null operation and a blank
        // message reports the operation.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        Severity = severity;
        Operation = operation;
        // Surrounding whitespace is removed, e.g. "  Index skipped.\n" is stored as "Index
        // skipped."; the blank check above ensures the trimmed text is never empty.
        Message = message.Trim();
        IncludeMessageInScript = includeMessageInScript;
    }

    /// <summary>
    /// Gets the severity of the problem.
    /// </summary>
    public SqlGenerationIssueSeverity Severity { get; }

    /// <summary>
    /// Gets the comparison operation that triggered the issue.
    /// </summary>
    public SchemaChangeOperation Operation { get; }

    /// <summary>
    /// Gets an explanation that can be directly displayed by the application.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Gets a value indicating whether the message should be emitted as a SQL
    /// comment in the generated script.
    /// </summary>
    public bool IncludeMessageInScript { get; }

    /// <summary>
    /// Gets a value indicating whether this issue makes complete execution of
    /// the generated script unsafe.
    /// </summary>
    public bool IsBlocking =>
        Severity == SqlGenerationIssueSeverity.Blocking;
}
