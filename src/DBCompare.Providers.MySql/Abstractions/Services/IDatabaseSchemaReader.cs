/*
 * Contract that reads the schema of the database named in the settings.
 */
using DBCompare.Core.Models;
using DBCompare.Providers.Abstractions.Models;

namespace DBCompare.Providers.Abstractions.Services;

/// <summary>
/// Liest das Schema einer Datenbank.
/// </summary>
public interface IDatabaseSchemaReader
{
    Task<DatabaseSchema> ReadSchemaAsync(
        DatabaseConnectionSettings connectionSettings,
        CancellationToken cancellationToken = default);
}
