/*
 * The test MariaDB/MySQL server: connection settings from DBCOMPARE_TEST_* environment variables
 * (defaults match tests/run.sh), and throw-away databases that are dropped after each test.
 */
using DBCompare.Providers.Abstractions.Enums;
using DBCompare.Providers.Abstractions.Models;
using MySqlConnector;

namespace DBCompare.Tests;

public sealed class TestServer : IAsyncDisposable
{
    /// <summary>
    /// Names of every database this instance created, kept so that DisposeAsync can drop them.
    /// </summary>
    private readonly List<string> _databases = [];

    /// <summary>
    /// Each value comes from its environment variable or a fixed default. A password passed in
    /// overrides both. SSL is always disabled.
    /// </summary>
    public static DatabaseConnectionSettings Settings(string? databaseName = null, string? password = null) =>
        new(
            Environment.GetEnvironmentVariable("DBCOMPARE_TEST_HOST") ?? "127.0.0.1",
            Environment.GetEnvironmentVariable("DBCOMPARE_TEST_USER") ?? "dbcompare_test",
            password ?? Environment.GetEnvironmentVariable("DBCOMPARE_TEST_PASSWORD") ?? "dbcompare_test",
            int.Parse(Environment.GetEnvironmentVariable("DBCOMPARE_TEST_PORT") ?? "3306"),
            databaseName,
            DatabaseSslMode.Disabled,
            null,
            15);

    /// <summary>Creates a database and runs the given statements in it.</summary>
    public async Task<string> CreateDatabaseAsync(string sql = "")
    {
        // "dbc_" plus the first 12 hex digits of a GUID gives a 16-character name, unique enough
        // to keep test runs apart.
        var name = "dbc_" + Guid.NewGuid().ToString("N")[..12];
        // The name is recorded before creation, so a failing CREATE or setup statement still
        // leaves it to be dropped later.
        _databases.Add(name);
        await ExecuteAsync(null, $"CREATE DATABASE `{name}` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci");
        // An empty string skips the setup step, leaving the database empty.
        if (sql.Length > 0)
        {
            await ExecuteAsync(name, sql);
        }

        return name;
    }

    /// <summary>
    /// Opens a new connection for each call. A null name connects with no default database, as
    /// CREATE and DROP DATABASE need.
    /// </summary>
    public static async Task ExecuteAsync(string? databaseName, string sql)
    {
        var settings = Settings(databaseName);
        var builder = new MySqlConnectionStringBuilder
        {
            Server = settings.Host,
            Port = (uint)settings.Port,
            UserID = settings.UserName,
            Password = settings.Password,
            Database = databaseName ?? string.Empty,
            SslMode = MySqlSslMode.Disabled
        };
        await using var connection = new MySqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // IF EXISTS lets disposal go on past a database that was never created.
        foreach (var name in _databases)
        {
            await ExecuteAsync(null, $"DROP DATABASE IF EXISTS `{name}`");
        }
    }
}
