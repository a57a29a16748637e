using System.Data.Common;
using DBCompare.Providers.Abstractions.Models;

namespace DBCompare.Providers.MySql.Services;

/// <summary>
/// Erstellt MySQL-Verbindungen aus dem providerneutralen Verbindungsmodell.
/// </summary>
public interface IMySqlConnectionFactory
{
    /// <summary>
    /// Erstellt eine noch nicht geöffnete MySQL-Verbindung.
    /// </summary>
    /// <param name="connectionSettings">Die Verbindungsparameter.</param>
    /// <returns>Eine konfigurierte MySQL-Verbindung.</returns>
    public DbConnection CreateConnection(
        DatabaseConnectionSettings connectionSettings);
}
