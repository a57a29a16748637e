/*
 * Pairs one change step with a trimmed, non-blank message about a problem in selecting it, and
 * exposes that step's ObjectName so the issue can be shown next to the affected object.
 */
namespace DBCompare.Core.Comparison;

/// <summary>
/// Beschreibt ein Problem bei der Auswahl einer Änderung.
/// </summary>
public sealed class SchemaChangeSelectionIssue
{
    /// <summary>
    /// Erstellt eine neue <see cref="SchemaChangeSelectionIssue"/>.
    /// </summary>
    /// <param name="operation">Die betroffene Änderung.</param>
    /// <param name="message">Die Fehlermeldung.</param>
    public SchemaChangeSelectionIssue(
        SchemaChangeOperation operation,
        string message)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        Operation = operation;
        // The message is trimmed only after the blank check has passed, so " Fehler " is stored as
        // "Fehler".
        Message = message.Trim();
    }

    /// <summary>
    /// Ruft die betroffene Änderung ab.
    /// </summary>
    public SchemaChangeOperation Operation { get; }

    /// <summary>
    /// Ruft die Fehlermeldung ab.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Ruft das betroffene Schemaobjekt ab.
    /// </summary>
    public string ObjectName => Operation.ObjectName;
}
