/*
 * Holds the outcome of a connection test: success, a readable message and, when the server
 * answered, its version.
 */
namespace DBCompare.Providers.Abstractions.Models;

/// <summary>
/// Das Ergebnis eines Verbindungstests.
/// </summary>
/// <param name="IsSuccessful">Gibt an, ob die Verbindung hergestellt wurde.</param>
/// <param name="Message">Die lesbare Meldung.</param>
/// <param name="ServerVersion">Die Serverversion, falls bekannt.</param>
public sealed record DatabaseConnectionTestResult(
    bool IsSuccessful,
    string Message,
    string? ServerVersion);
