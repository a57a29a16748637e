/*
 * Lists the databases the connected user can see, leaving out the server's own system schemas.
 */
using DBCompare.Providers.Abstractions.Exceptions;
using DBCompare.Providers.Abstractions.Models;
using DBCompare.Providers.Abstractions.Services;

namespace DBCompare.Providers.MySql.Services;

/// <summary>
/// Liest die Datenbanken eines MySQL-Servers.
/// </summary>
public sealed class MySqlDatabaseCatalogReader : IDatabaseCatalogReader
{
    private static readonly HashSet<string> SystemSchemaNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "information_schema",
            "mysql",
            "performance_schema",
            "sys"
        };

    private readonly IMySqlConnectionFactory _connectionFactory;

    /// <summary>
    /// Erstellt einen neuen <see cref="MySqlDatabaseCatalogReader"/>.
    /// </summary>
    /// <param name="connectionFactory">Erstellt die Verbindungen.</param>
    public MySqlDatabaseCatalogReader(IMySqlConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);

        _connectionFactory = connectionFactory;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetDatabaseNamesAsync(
        DatabaseConnectionSettings connectionSettings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connectionSettings);

        try
        {
            await using var connection = _connectionFactory.CreateConnection(connectionSettings);
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA ORDER BY SCHEMA_NAME";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            var databaseNames = new List<string>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var databaseName = reader.GetString(0);
                if (!SystemSchemaNames.Contains(databaseName))
                {
                    databaseNames.Add(databaseName);
                }
            }

            return databaseNames;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new DatabaseOperationException(
                $"Die Datenbanken konnten nicht gelesen werden: {exception.Message}",
                exception);
        }
    }
}
