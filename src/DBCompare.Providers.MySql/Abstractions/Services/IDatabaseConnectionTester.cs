/*
 * Contract that tries a connection with the given settings and reports the outcome.
 */
using DBCompare.Providers.Abstractions.Models;

namespace DBCompare.Providers.Abstractions.Services;

/// <summary>
/// Testet eine Datenbankverbindung.
/// </summary>
public interface IDatabaseConnectionTester
{
    Task<DatabaseConnectionTestResult> TestConnectionAsync(
        DatabaseConnectionSettings connectionSettings,
        CancellationToken cancellationToken = default);
}
