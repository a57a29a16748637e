/*
 * Holds the provider-neutral settings for one database connection: server, credentials, the
 * optional database, SSL mode with its CA file, and the connection timeout.
 */
using DBCompare.Providers.Abstractions.Enums;

namespace DBCompare.Providers.Abstractions.Models;

/// <summary>
/// Beschreibt die Parameter einer Datenbankverbindung.
/// </summary>
public sealed class DatabaseConnectionSettings
{
    /// <summary>
    /// Erstellt neue Verbindungsparameter.
    /// </summary>
    /// <param name="host">Der Server.</param>
    /// <param name="userName">Der Benutzername.</param>
    /// <param name="password">Das Kennwort.</param>
    /// <param name="port">Der TCP-Port.</param>
    /// <param name="databaseName">Die Datenbank, <c>null</c> für keine.</param>
    /// <param name="sslMode">Der SSL-Modus.</param>
    /// <param name="sslCaFilePath">Der Pfad zur CA-Datei, leer für keine.</param>
    /// <param name="connectionTimeoutSeconds">Das Verbindungs-Timeout in Sekunden.</param>
    public DatabaseConnectionSettings(
        string host,
        string userName,
        string password,
        int port,
        string? databaseName,
        DatabaseSslMode sslMode,
        string? sslCaFilePath,
        int connectionTimeoutSeconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);
        ArgumentNullException.ThrowIfNull(password);

        Host = host;
        UserName = userName;
        Password = password;
        Port = port;
        DatabaseName = databaseName;
        SslMode = sslMode;
        SslCaFilePath = sslCaFilePath;
        ConnectionTimeoutSeconds = connectionTimeoutSeconds;
    }

    /// <summary>Ruft den Server ab.</summary>
    public string Host { get; }

    /// <summary>Ruft den Benutzernamen ab.</summary>
    public string UserName { get; }

    /// <summary>Ruft das Kennwort ab.</summary>
    public string Password { get; }

    /// <summary>Ruft den TCP-Port ab.</summary>
    public int Port { get; }

    /// <summary>Ruft die Datenbank ab.</summary>
    public string? DatabaseName { get; }

    /// <summary>Ruft den SSL-Modus ab.</summary>
    public DatabaseSslMode SslMode { get; }

    /// <summary>Ruft den Pfad zur CA-Datei ab.</summary>
    public string? SslCaFilePath { get; }

    /// <summary>Ruft das Verbindungs-Timeout in Sekunden ab.</summary>
    public int ConnectionTimeoutSeconds { get; }
}
