/*
 * Holds one immutable change step between the source and target schema and checks at construction
 * that its data fits its kind. The constructor trims optional names to null and allows at most one
 * of a column, index or foreign-key name. It allows dependency steps only for foreign-key drops
 * and cleans the risk reasons. It then runs Validate, which demands the definitions each kind
 * needs. Because every check runs in the constructor, any existing instance already satisfies
 * them, and ObjectName can build its label from whichever single sub-object name is set.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Beschreibt eine konkrete, geordnete Änderungsoperation zwischen Quell- und Zielschema.
/// </summary>
public sealed class SchemaChangeOperation
{
    /// <summary>
    /// Erstellt eine neue <see cref="SchemaChangeOperation"/>.
    /// </summary>
    /// <param name="kind">Die geplante Änderungsart.</param>
    /// <param name="risk">Die automatisch ermittelte Risikostufe.</param>
    /// <param name="tableName">Der Name der betroffenen Tabelle.</param>
    /// <param name="columnName">Der Name der betroffenen Spalte, falls vorhanden.</param>
    /// <param name="description">Die für Menschen lesbare Beschreibung.</param>
    /// <param name="sourceTable">Die Tabellendefinition des Quellschemas.</param>
    /// <param name="targetTable">Die Tabellendefinition des Zielschemas.</param>
    /// <param name="sourceColumn">Die Spaltendefinition im Quellschema.</param>
    /// <param name="targetColumn">Die Spaltendefinition im Zielschema.</param>
    /// <param name="indexName">Der Name des betroffenen Index, falls vorhanden.</param>
    /// <param name="sourceIndex">Die Indexdefinition im Quellschema.</param>
    /// <param name="targetIndex">Die Indexdefinition im Zielschema.</param>
    /// <param name="foreignKeyName">Der Name des betroffenen Fremdschlüssels, falls vorhanden.</param>
    /// <param name="sourceForeignKey">Die Fremdschlüsseldefinition im Quellschema.</param>
    /// <param name="targetForeignKey">Die Fremdschlüsseldefinition im Zielschema.</param>
    /// <param name="isDependencyOperation">
    /// Gibt an, ob die Operation automatisch aufgrund einer Abhängigkeit hinzugefügt wurde.
    /// </param>
    /// <param name="dependencyTargetTableName">
    /// Die von einer automatischen Abhängigkeitsoperation betroffene Zieltabelle.
    /// </param>
    /// <param name="riskReasons">Zusätzliche nachvollziehbare Begründungen für die Risikostufe.</param>
    /// <exception cref="ArgumentException">
    /// Wird ausgelöst, wenn Pflichtangaben fehlen,
    /// widersprüchlich sind oder die Operation mehrere Schemaobjekttypen gleichzeitig verwendet.
    /// </exception>
    public SchemaChangeOperation(
        SchemaChangeKind kind,
        SchemaChangeRisk risk,
        string tableName,
        string? columnName,
        string description,
        DatabaseTable? sourceTable = null,
        DatabaseTable? targetTable = null,
        DatabaseColumn? sourceColumn = null,
        DatabaseColumn? targetColumn = null,
        string? indexName = null,
        DatabaseIndex? sourceIndex = null,
        DatabaseIndex? targetIndex = null,
        string? foreignKeyName = null,
        DatabaseForeignKey? sourceForeignKey = null,
        DatabaseForeignKey? targetForeignKey = null,
        bool isDependencyOperation = false,
        string? dependencyTargetTableName = null,
        IEnumerable<string>? riskReasons = null)
    {
        // Only the table name and description are mandatory; a null, empty or all-whitespace value
        // throws here, before any property is set.
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        // Kind and Risk are stored as given; the risk level is not checked against the kind, so
        // any kind can carry any risk.
        Kind = kind;
        Risk = risk;
        TableName = tableName;
        // Optional names go through NormalizeOptionalValue, so "  Price " is stored as "Price" and
        // a blank string becomes null. Blanks therefore never count as a set name in the check
        // below or in ObjectName.
        ColumnName = NormalizeOptionalValue(columnName);
        Description = description;
        IndexName = NormalizeOptionalValue(indexName);
        SourceIndex = sourceIndex;
        TargetIndex = targetIndex;
        ForeignKeyName = NormalizeOptionalValue(foreignKeyName);
        SourceForeignKey = sourceForeignKey;
        TargetForeignKey = targetForeignKey;

        // Counts how many of the three sub-object names survived normalization, because a step may
        // target at most one of them. Example: ColumnName "Id" plus IndexName "PRIMARY" gives 2
        // and throws, while one name and two nulls gives 1 and passes.
        if (new[] { ColumnName, IndexName, ForeignKeyName }.Count(value => value is not null) > 1)
        {
            throw new ArgumentException(
                "Eine Änderung darf nicht gleichzeitig eine Spalte, einen Index und einen Fremdschlüssel betreffen.");
        }

        IsDependencyOperation = isDependencyOperation;
        DependencyTargetTableName = NormalizeOptionalValue(dependencyTargetTableName);

        // A dependency step must be a foreign-key drop and must name the affected target table,
        // and a non-dependency step must not name one. Together these rules make
        // DependencyTargetTableName non-null exactly when IsDependencyOperation is true.
        if (IsDependencyOperation)
        {
            if (Kind is not SchemaChangeKind.DropForeignKey)
            {
                throw new ArgumentException(
                    "Automatische Abhängigkeitsoperationen werden derzeit nur für das Entfernen von Fremdschlüsseln unterstützt.");
            }

            if (DependencyTargetTableName is null)
            {
                throw new ArgumentException(
                    "Für eine Abhängigkeitsoperation wird die betroffene Zieltabelle benötigt.");
            }
        }
        else if (DependencyTargetTableName is not null)
        {
            throw new ArgumentException(
                "Eine abhängige Zieltabelle darf nur für eine Abhängigkeitsoperation angegeben werden.");
        }

        // Reasons are cleaned in three steps: blank entries are dropped, the rest are trimmed, and
        // exact duplicates are removed by ordinal, case-sensitive comparison, keeping the first
        // occurrence in order. Example: [" Typ geändert", "Typ geändert", "", "typ geändert"]
        // becomes ["Typ geändert", "typ geändert"]. A null list yields an empty array.
        RiskReasons = (riskReasons ?? Array.Empty<string>())
            .Where(reason => !string.IsNullOrWhiteSpace(reason))
            .Select(reason => reason.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // The table and column definitions are assigned before Validate because it reads them; run
        // earlier, it would see the default nulls and reject valid steps.
        SourceTable = sourceTable;
        TargetTable = targetTable;
        SourceColumn = sourceColumn;
        TargetColumn = targetColumn;

        Validate();
    }

    /// <summary>
    /// Ruft die geplante Änderungsart ab.
    /// </summary>
    public SchemaChangeKind Kind { get; }

    /// <summary>
    /// Ruft die Risikostufe der Operation ab.
    /// </summary>
    public SchemaChangeRisk Risk { get; }

    /// <summary>
    /// Ruft den Namen der betroffenen Tabelle ab.
    /// </summary>
    public string TableName { get; }

    /// <summary>
    /// Ruft den Namen der betroffenen Spalte ab.
    /// </summary>
    public string? ColumnName { get; }

    /// <summary>
    /// Ruft die für Menschen lesbare Beschreibung der Änderung ab.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Ruft die Tabellendefinition des Quellschemas ab.
    /// </summary>
    public DatabaseTable? SourceTable { get; }

    /// <summary>
    /// Ruft die Tabellendefinition des Zielschemas ab.
    /// </summary>
    public DatabaseTable? TargetTable { get; }

    /// <summary>
    /// Ruft die Spaltendefinition im Quellschema ab.
    /// </summary>
    public DatabaseColumn? SourceColumn { get; }

    /// <summary>
    /// Ruft die Spaltendefinition im Zielschema ab.
    /// </summary>
    public DatabaseColumn? TargetColumn { get; }

    /// <summary>
    /// Ruft den Namen des betroffenen Objekts ab: bei Spalten im Format
    /// „Tabellenname.Spaltenname“, sonst die Tabelle mit ggf. Index oder Fremdschlüssel.
    /// </summary>
    public string ObjectName
    {
        // The constructor allows at most one sub-object name, so at most one of these branches
        // applies. Example: TableName "orders" with IndexName "ix_date" returns "orders [Index:
        // ix_date]", and with no sub-object name the result is just "orders".
        get
        {
            if (ColumnName is not null)
            {
                return TableName + "." + ColumnName;
            }

            if (IndexName is not null)
            {
                return TableName + " [Index: " + IndexName + "]";
            }

            if (ForeignKeyName is not null)
            {
                return $"{TableName} " +
                    $"[Fremdschlüssel: {ForeignKeyName}]";
            }

            return TableName;
        }
    }

    /// <summary>
    /// Ruft den Namen des betroffenen Index ab.
    /// </summary>
    public string? IndexName { get; }

    /// <summary>
    /// Ruft die Indexdefinition des Quellschemas ab.
    /// </summary>
    public DatabaseIndex? SourceIndex { get; }

    /// <summary>
    /// Ruft die Indexdefinition des Zielschemas ab.
    /// </summary>
    public DatabaseIndex? TargetIndex { get; }

    /// <summary>
    /// Ruft den Namen des betroffenen Fremdschlüssels ab.
    /// </summary>
    public string? ForeignKeyName { get; }

    /// <summary>
    /// Ruft die Fremdschlüsseldefinition des Quellschemas ab.
    /// </summary>
    public DatabaseForeignKey? SourceForeignKey { get; }

    /// <summary>
    /// Ruft die Fremdschlüsseldefinition des Zielschemas ab.
    /// </summary>
    public DatabaseForeignKey? TargetForeignKey { get; }

    /// <summary>
    /// Checks that the definitions each kind needs are present, reading the properties the
    /// constructor already assigned. Kinds that bring something from the source (create, add) need
    /// source definitions, kinds that remove something from the target (drop) need target
    /// definitions, and alter or recreate kinds need both. Objects a kind does not need are not
    /// rejected; a CreateTable step may still carry a target table, for example.
    /// </summary>
    private void Validate()
    {
        switch (Kind)
        {
            case SchemaChangeKind.CreateTable:
                if (SourceTable is null)
                {
                    throw new ArgumentException(
                        "Für das Erstellen einer Tabelle wird die Quelltabellendefinition benötigt.");
                }

                break;

            case SchemaChangeKind.DropTable:
                if (TargetTable is null)
                {
                    throw new ArgumentException(
                        "Für das Löschen einer Tabelle wird die Zieltabellendefinition benötigt.");
                }

                break;

            case SchemaChangeKind.AddColumn:
                // Column kinds also need ColumnName, so a column definition passed with a blank
                // name fails here even though the definition itself is present.
                if (SourceColumn is null || ColumnName is null)
                {
                    throw new ArgumentException(
                        "Für das Hinzufügen einer Spalte wird die Quellspaltendefinition benötigt.");
                }

                break;

            case SchemaChangeKind.DropColumn:
                if (TargetColumn is null || ColumnName is null)
                {
                    throw new ArgumentException(
                        "Für das Löschen einer Spalte wird die Zielspaltendefinition benötigt.");
                }

                break;

            case SchemaChangeKind.AlterColumn:
                if (SourceColumn is null || TargetColumn is null || ColumnName is null)
                {
                    throw new ArgumentException(
                        "Für das Ändern einer Spalte werden Quell- und Zieldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.AddPrimaryKey:
                // Primary-key kinds accept only definitions with IsPrimary set, and they do not
                // require IndexName.
                if (SourceIndex is null || !SourceIndex.IsPrimary)
                {
                    throw new ArgumentException(
                        "Für das Hinzufügen eines Primärschlüssels wird dessen Quelldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.DropPrimaryKey:
                if (TargetIndex is null || !TargetIndex.IsPrimary)
                {
                    throw new ArgumentException(
                        "Für das Löschen eines Primärschlüssels wird dessen Zieldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.AlterPrimaryKey:
                if (SourceIndex is null || TargetIndex is null ||
                    !SourceIndex.IsPrimary || !TargetIndex.IsPrimary)
                {
                    throw new ArgumentException(
                        "Für das Ändern eines Primärschlüssels werden Quell- und Zieldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.CreateIndex:
                // Plain index kinds reject primary definitions and need IndexName, so primary keys
                // and other indexes cannot be swapped between the two groups of kinds.
                if (SourceIndex is null || SourceIndex.IsPrimary || IndexName is null)
                {
                    throw new ArgumentException(
                        "Für das Erstellen eines Index wird dessen Quelldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.DropIndex:
                if (TargetIndex is null || TargetIndex.IsPrimary || IndexName is null)
                {
                    throw new ArgumentException(
                        "Für das Löschen eines Index wird dessen Zieldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.RecreateIndex:
                if (SourceIndex is null || TargetIndex is null ||
                    SourceIndex.IsPrimary || TargetIndex.IsPrimary || IndexName is null)
                {
                    throw new ArgumentException(
                        "Für das Neuerstellen eines Index werden Quell- und Zieldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.AlterTableOptions:
                if (SourceTable is null || TargetTable is null)
                {
                    throw new ArgumentException(
                        "Für das Ändern der Tabelleneigenschaften werden Quell- und Zieldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.AddForeignKey:
                // For DropForeignKey the same check also covers dependency steps, which the
                // constructor already limited to this kind.
                if (SourceForeignKey is null || ForeignKeyName is null)
                {
                    throw new ArgumentException(
                        "Für das Hinzufügen eines Fremdschlüssels wird dessen Quelldefinition benötigt.");
                }

                break;

            case SchemaChangeKind.DropForeignKey:
                if (TargetForeignKey is null || ForeignKeyName is null)
                {
                    throw new ArgumentException(
                        "Für das Löschen eines Fremdschlüssels wird dessen Zieldefinition benötigt.");
                }

                break;

            // Any kind value without a case, including an undefined integer cast to the enum,
            // throws ArgumentOutOfRangeException. Because that type derives from
            // ArgumentException, callers that catch ArgumentException also catch it.
            default:
                throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Die Änderungsart wird nicht unterstützt.");
        }
    }

    private static string? NormalizeOptionalValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Ruft ab, ob die Operation automatisch aufgrund einer Abhängigkeit
    /// hinzugefügt wurde.
    /// </summary>
    public bool IsDependencyOperation { get; }

    /// <summary>
    /// Ruft die von einer automatischen Abhängigkeitsoperation betroffene
    /// Zieltabelle ab.
    /// </summary>
    public string? DependencyTargetTableName { get; }

    /// <summary>
    /// Ruft die nachvollziehbaren Gründe für die ermittelte Risikostufe ab.
    /// </summary>
    public IReadOnlyList<string> RiskReasons { get; }
}
