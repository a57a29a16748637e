/*
 * Raised when a database operation such as listing databases or reading a schema fails; its
 * message is readable text for the user.
 */
namespace DBCompare.Providers.Abstractions.Exceptions;

/// <summary>
/// Beschreibt einen Fehler bei einer Datenbankoperation.
/// </summary>
public sealed class DatabaseOperationException : Exception
{
    /// <summary>
    /// Erstellt eine neue <see cref="DatabaseOperationException"/>.
    /// </summary>
    /// <param name="message">Die lesbare Fehlermeldung.</param>
    /// <param name="innerException">Die auslösende Ausnahme.</param>
    public DatabaseOperationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
