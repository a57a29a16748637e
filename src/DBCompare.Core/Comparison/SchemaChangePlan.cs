/*
 * Wraps the steps for one source and target schema pair and offers counts over them. The
 * constructor hands the given steps to SchemaChangeDependencyResolver.Resolve and keeps the
 * resolver's resulting list and its count of added dependency steps, so Operations is the
 * resolver's output rather than the input sequence. All risk counts and flags are computed from
 * Operations each time they are read.
 */
using DBCompare.Core.Enums;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Enthält alle ermittelten Änderungsoperationen sowie deren Zusammenfassung.
/// </summary>
public sealed class SchemaChangePlan
{
    /// <summary>
    /// Erstellt einen neuen <see cref="SchemaChangePlan"/>.
    /// </summary>
    /// <param name="sourceSchemaName">Der Name des Quellschemas.</param>
    /// <param name="targetSchemaName">Der Name des Zielschemas.</param>
    /// <param name="operations">Die ermittelten Änderungsoperationen.</param>
    public SchemaChangePlan(
        string sourceSchemaName,
        string targetSchemaName,
        IEnumerable<SchemaChangeOperation> operations)
    {
        // Schema names must be non-blank and the step sequence non-null; an empty sequence is
        // accepted and leaves HasChanges false unless the resolver returns steps.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceSchemaName);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetSchemaName);
        ArgumentNullException.ThrowIfNull(operations);

        SourceSchemaName = sourceSchemaName;
        TargetSchemaName = targetSchemaName;
        var dependencyResolution =
            SchemaChangeDependencyResolver.Resolve(operations);

        // AutomaticallyRequiredOperationCount is taken from the resolver result, not counted from
        // IsDependencyOperation in the final list.
        Operations = dependencyResolution.Operations;
        AutomaticallyRequiredOperationCount =
            dependencyResolution.AddedDependencyOperationCount;
    }

    /// <summary>
    /// Ruft den Namen des Quellschemas ab.
    /// </summary>
    public string SourceSchemaName { get; }

    /// <summary>
    /// Ruft den Namen des Zielschemas ab.
    /// </summary>
    public string TargetSchemaName { get; }

    /// <summary>
    /// Ruft alle geplanten Änderungsoperationen in Ausführungsreihenfolge ab.
    /// </summary>
    public IReadOnlyList<SchemaChangeOperation> Operations { get; }

    /// <summary>
    /// Ruft die Anzahl aller Änderungsoperationen ab.
    /// </summary>
    public int OperationCount => Operations.Count;

    /// <summary>
    /// Ruft die Anzahl nicht kritischer Operationen ab.
    /// </summary>
    public int NonDestructiveCount =>
        CountByRisk(SchemaChangeRisk.NonDestructive);

    /// <summary>
    /// Ruft die Anzahl von Operationen ab, die geprüft werden sollten.
    /// </summary>
    public int ReviewRequiredCount =>
        CountByRisk(SchemaChangeRisk.ReviewRequired);

    /// <summary>
    /// Ruft die Anzahl potenziell destruktiver Operationen ab.
    /// </summary>
    public int DestructiveCount =>
        CountByRisk(SchemaChangeRisk.Destructive);

    /// <summary>
    /// Ruft ab, ob mindestens eine Änderung vorhanden ist.
    /// </summary>
    public bool HasChanges => Operations.Count > 0;

    /// <summary>
    /// Ruft ab, ob mindestens eine als potenziell destruktiv eingestufte Änderung vorhanden ist.
    /// </summary>
    public bool HasDestructiveChanges => DestructiveCount > 0;

    /// <summary>
    /// Scans the whole list on every call. Example: with risks [Destructive, ReviewRequired,
    /// Destructive], DestructiveCount is 2 and HasDestructiveChanges is true.
    /// </summary>
    private int CountByRisk(SchemaChangeRisk risk)
    {
        return Operations.Count(operation => operation.Risk == risk);
    }
    /// <summary>
    /// Ruft die Anzahl der automatisch aufgrund von Abhängigkeiten
    /// hinzugefügten Operationen ab.
    /// </summary>
    public int AutomaticallyRequiredOperationCount { get; }

}
