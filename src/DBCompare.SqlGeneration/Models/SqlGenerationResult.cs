/*
 * Carries the finished script, the count of its executable statements and the issues collected
 * along the way. The derived flags read only the count and the issue list. HasStatements needs a
 * count above zero. IsComplete is the inverse of HasBlockingIssues, so a result with only
 * warnings, or with no statements at all, is still complete.
 */
namespace DBCompare.SqlGeneration.Models;

/// <summary>
/// Represents the final SQL script emitted by a schema change generator.
/// </summary>
public sealed class SqlGenerationResult
{
    /// <summary>
    /// Initializes a new generation result.
    /// </summary>
    /// <param name="script">
    /// SQL script, including warning or commented-placeholder entries when
    /// the comparison contained changes that could not be generated.
    /// </param>
    /// <param name="statementCount">
    /// Number of executable SQL statements emitted in <paramref name="script" />.
    /// This count intentionally excludes comments and placeholders.
    /// </param>
    /// <param name="issues">
    /// Problems encountered while generating the script.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="script" /> or <paramref name="issues" /> is null.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when <paramref name="statementCount" /> is negative.
    /// </exception>
    public SqlGenerationResult(
        string script,
        int statementCount,
        IEnumerable<SqlGenerationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(issues);

        // Zero is allowed and means nothing executable was emitted; the count is taken as given
        // and is not checked against the script text.
        if (statementCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(statementCount));
        }

        Script = script;
        StatementCount = statementCount;
        // ToArray enumerates the sequence once and keeps its own array, so a lazy query is not run
        // again and later changes to the caller's collection do not appear in Issues;
        // HasBlockingIssues still scans that array on every access.
        Issues = issues.ToArray();
    }

    /// <summary>
    /// Gets the generated SQL script.
    /// </summary>
    public string Script { get; }

    /// <summary>
    /// Gets the number of executable SQL statements contained in
    /// <see cref="Script" />. Comments and commented-placeholder entries
    /// are not included in this count.
    /// </summary>
    public int StatementCount { get; }

    /// <summary>
    /// Gets all generation issues.
    /// </summary>
    public IReadOnlyList<SqlGenerationIssue> Issues { get; }

    /// <summary>
    /// Gets a value indicating whether the script contains executable SQL
    /// statements.
    /// </summary>
    public bool HasStatements =>
        StatementCount > 0;

    /// <summary>
    /// Gets a value indicating whether generation produced any issue or warning.
    /// </summary>
    public bool HasIssues =>
        Issues.Count > 0;

    /// <summary>
    /// Gets a value indicating whether generation produced a blocking issue.
    /// </summary>
    public bool HasBlockingIssues =>
        Issues.Any(issue => issue.IsBlocking);

    /// <summary>
    /// Gets a value indicating whether generation produced no blocking issue.
    /// </summary>
    /// <remarks>
    /// A result can be complete while <see cref="HasStatements" /> is false,
    /// for example when the compared databases have no schema difference.
    /// </remarks>
    public bool IsComplete =>
        !HasBlockingIssues;
}
