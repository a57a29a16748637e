/*
 * Turns the provider-neutral connection settings into an unopened MySqlConnector connection:
 * server, credentials, optional database, timeout, SSL mode and CA file.
 */
using System.Data.Common;
using DBCompare.Providers.Abstractions.Enums;
using DBCompare.Providers.Abstractions.Models;
using MySqlConnector;

namespace DBCompare.Providers.MySql.Services;

/// <summary>
/// Erstellt MySQL-Verbindungen mit MySqlConnector.
/// </summary>
public sealed class MySqlConnectionFactory : IMySqlConnectionFactory
{
    /// <inheritdoc />
    public DbConnection CreateConnection(DatabaseConnectionSettings connectionSettings)
    {
        ArgumentNullException.ThrowIfNull(connectionSettings);

        var builder = new MySqlConnectionStringBuilder
        {
            Server = connectionSettings.Host,
            Port = (uint)connectionSettings.Port,
            UserID = connectionSettings.UserName,
            Password = connectionSettings.Password,
            ConnectionTimeout = (uint)connectionSettings.ConnectionTimeoutSeconds,
            SslMode = connectionSettings.SslMode switch
            {
                DatabaseSslMode.Disabled => MySqlSslMode.Disabled,
                DatabaseSslMode.Preferred => MySqlSslMode.Preferred,
                DatabaseSslMode.Required => MySqlSslMode.Required,
                DatabaseSslMode.VerifyCa => MySqlSslMode.VerifyCA,
                DatabaseSslMode.VerifyFull => MySqlSslMode.VerifyFull,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(connectionSettings),
                    connectionSettings.SslMode,
                    "Der SSL-Modus wird nicht unterstützt.")
            }
        };

        if (!string.IsNullOrWhiteSpace(connectionSettings.DatabaseName))
        {
            builder.Database = connectionSettings.DatabaseName;
        }

        if (!string.IsNullOrWhiteSpace(connectionSettings.SslCaFilePath))
        {
            builder.SslCa = connectionSettings.SslCaFilePath;
        }

        return new MySqlConnection(builder.ConnectionString);
    }
}
