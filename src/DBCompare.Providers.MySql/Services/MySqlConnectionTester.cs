/*
 * Tests a connection by opening it and reading the server version. Any failure to connect (a
 * refused login, an unreachable host, an SSL error) becomes an unsuccessful result with readable
 * text; cancellation through the token still throws.
 */
using DBCompare.Providers.Abstractions.Models;
using DBCompare.Providers.Abstractions.Services;

namespace DBCompare.Providers.MySql.Services;

/// <summary>
/// Testet MySQL-Verbindungen.
/// </summary>
public sealed class MySqlConnectionTester : IDatabaseConnectionTester
{
    private readonly IMySqlConnectionFactory _connectionFactory;

    /// <summary>
    /// Erstellt einen neuen <see cref="MySqlConnectionTester"/>.
    /// </summary>
    /// <param name="connectionFactory">Erstellt die zu testenden Verbindungen.</param>
    public MySqlConnectionTester(IMySqlConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);

        _connectionFactory = connectionFactory;
    }

    /// <inheritdoc />
    public async Task<DatabaseConnectionTestResult> TestConnectionAsync(
        DatabaseConnectionSettings connectionSettings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connectionSettings);

        try
        {
            await using var connection = _connectionFactory.CreateConnection(connectionSettings);
            await connection.OpenAsync(cancellationToken);

            return new DatabaseConnectionTestResult(
                true,
                "Die Verbindung wurde erfolgreich hergestellt.",
                connection.ServerVersion);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new DatabaseConnectionTestResult(
                false,
                $"Die Verbindung konnte nicht hergestellt werden: {exception.Message}",
                null);
        }
    }
}
