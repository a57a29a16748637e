using DBCompare.Core.Comparison;
using DBCompare.SqlGeneration.Models;

namespace DBCompare.SqlGeneration.Abstractions;

/// <summary>
/// Converts a schema comparison plan into SQL scripts.
/// </summary>
public interface ISchemaChangeSqlGenerator
{
    /// <summary>
    /// Creates a SQL script for the supplied schema comparison operations.
    /// </summary>
    /// <param name="targetDatabaseName">
    /// Name of the database to which the generated statements should be applied.
    /// </param>
    /// <param name="operations">
    /// Ordered schema comparison operations to transform into SQL.
    /// </param>
    /// <returns>
    /// Generated SQL script together with any warnings or blocking issues.
    /// </returns>
    SqlGenerationResult Generate(
        string targetDatabaseName,
        IEnumerable<SchemaChangeOperation> operations);
}
