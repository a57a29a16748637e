/*
 * Contract that lists the databases a connection can see.
 */
using DBCompare.Providers.Abstractions.Models;

namespace DBCompare.Providers.Abstractions.Services;

/// <summary>
/// Liest die Namen der verfügbaren Datenbanken.
/// </summary>
public interface IDatabaseCatalogReader
{
    Task<IReadOnlyList<string>> GetDatabaseNamesAsync(
        DatabaseConnectionSettings connectionSettings,
        CancellationToken cancellationToken = default);
}
