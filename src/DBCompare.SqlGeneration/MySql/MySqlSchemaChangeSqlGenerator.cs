/*
 * Converts an ordered list of schema change operations into one MySQL script for a named target
 * database, where the source side of each operation describes the wanted schema and the target
 * side the current database. Generate walks the operations once. Before handling an operation
 * alone, it tries to merge an AUTO_INCREMENT column change and the matching primary key operation
 * on the same table into a single ALTER TABLE, and it marks both in a shared flag array so they
 * are not handled again. Every other operation is dispatched by kind to a method that yields
 * either one statement or a blocking issue. BuildScript then renders the collected statements and
 * issues as a commented script, taking all human-readable text from a language-dependent provider.
 */
using System.Text;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;
using DBCompare.SqlGeneration.Abstractions;
using DBCompare.SqlGeneration.Enums;
using DBCompare.SqlGeneration.Models;

namespace DBCompare.SqlGeneration.MySql;

/// <summary>
/// Erzeugt MySQL-Skripte aus Schemaänderungen.
/// </summary>
public sealed class MySqlSchemaChangeSqlGenerator : ISchemaChangeSqlGenerator
{
    /// <summary>
    /// The four definition builders are created once per generator and reused for every operation.
    /// They turn model objects (columns, indexes, table options, foreign keys) into SQL fragments,
    /// and this class only assembles those fragments into complete statements.
    /// </summary>
    private readonly MySqlColumnDefinitionBuilder _columnDefinitionBuilder = new();
    private readonly MySqlIndexDefinitionBuilder _indexDefinitionBuilder = new();
    private readonly MySqlTableOptionsBuilder _tableOptionsBuilder = new();
    private readonly MySqlForeignKeyDefinitionBuilder _foreignKeyDefinitionBuilder = new();
    /// <summary>
    /// Supplies every human-readable line of the script: title, notices, risk texts, operation
    /// descriptions and blocked-operation lines. It is set once in the constructor.
    /// </summary>
    private readonly ISqlGenerationScriptTextProvider _scriptTextProvider;

    /// <summary>
    /// Initialisiert den Generator mit der englischen Standard-Textquelle.
    /// </summary>
    public MySqlSchemaChangeSqlGenerator()
        : this(new EnglishSqlGenerationScriptTextProvider())
    {
    }

    /// <summary>
    /// Initialisiert den Generator mit der übergebenen sprachabhängigen
    /// Textquelle für die erzeugten SQL-Kommentare und Problemmeldungen.
    /// </summary>
    /// <param name="scriptTextProvider">
    /// Sprachabhängige Textquelle für das erzeugte Skript.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Wird ausgelöst, wenn <paramref name="scriptTextProvider"/> nicht
    /// gesetzt ist.
    /// </exception>
    public MySqlSchemaChangeSqlGenerator(
        ISqlGenerationScriptTextProvider scriptTextProvider)
    {
        // Rejecting null here lets BuildScript use the provider without further checks.
        ArgumentNullException.ThrowIfNull(scriptTextProvider);

        _scriptTextProvider = scriptTextProvider;
    }

    /// <inheritdoc />
    public SqlGenerationResult Generate(
        string targetDatabaseName,
        IEnumerable<SchemaChangeOperation> operations)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDatabaseName);
        ArgumentNullException.ThrowIfNull(operations);

        // Materialized once so the pairing search can index into the list and look at operations
        // both before and after the current one.
        var operationList = operations.ToArray();

        var statements =
            new List<GeneratedStatement>();

        var issues =
            new List<SqlGenerationIssue>();

        // One flag per operation, set only by the AUTO_INCREMENT/primary key pairing, so that a
        // partner already folded into a combined statement is skipped when the loop reaches it.
        // Example: for [AddColumn id with AUTO_INCREMENT, AddPrimaryKey on id], index 0
        // produces the combined statement and marks both 0 and 1, so index 1 is skipped.
        var consumedOperations = new bool[operationList.Length];

        for (var operationIndex = 0;
             operationIndex < operationList.Length;
             operationIndex++)
        {
            if (consumedOperations[operationIndex])
            {
                continue;
            }

            var operation = operationList[operationIndex];

            // Pairing is tried first for every operation. It returns true both when it built a
            // combined statement and when it found a pair but could not build the key. In either
            // case the single-operation fallback below is skipped, so the pair is reported only
            // once.
            var statementGenerated =
                TryGenerateAutoIncrementPrimaryKeyStatement(
                    targetDatabaseName,
                    operationList,
                    consumedOperations,
                    operationIndex,
                    out var statementOperation,
                    out var statement,
                    out var issue);

            if (!statementGenerated)
            {
                statementGenerated =
                    TryGenerateStatement(
                        targetDatabaseName,
                        operation,
                        out statement,
                        out issue);

                // A failed pairing attempt leaves statementOperation unset, so the operation
                // itself is attached here.
                statementOperation = operation;
            }

            // A true result can still come without a statement: the pairing path returns true with
            // only an issue when the key definition fails. Both checks keep such results out of
            // the statement list.
            if (statementGenerated && statement is not null)
            {
                statements.Add(
                    new GeneratedStatement(
                        statementOperation,
                        statement));
            }

            // Every failing path below sets an issue, so an operation normally adds either a
            // statement or an issue.
            if (issue is not null)
            {
                issues.Add(issue);
            }
        }

        // Statements keep the input order. A combined pair sits at the position of whichever of
        // its two operations came first.
        var sql =
            BuildScript(
                targetDatabaseName,
                statements,
                issues);

        // The count is the number of executable statements, not of processed operations; consumed
        // partners and blocked operations do not add to it.
        return new SqlGenerationResult(
            sql,
            statements.Count,
            issues);
    }

    /// <summary>
    /// Dispatches one operation by kind. Creating and changing kinds go through Try methods that
    /// can block. Dropping kinds need only a name, so they always yield a statement or throw. Both
    /// out values are preset to null because the drop arms assign only statement, and both must be
    /// definitely assigned.
    /// </summary>
    private bool TryGenerateStatement(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        statement = null;
        issue = null;

        // In the drop arms, the assignment stores the SQL and the null test turns it into the
        // result; since those methods return non-null strings, these arms always return true. An
        // unknown kind throws ArgumentOutOfRangeException instead of becoming an issue, so every
        // new SchemaChangeKind value needs an arm here.
        return operation.Kind switch
        {
            SchemaChangeKind.CreateTable =>
                TryGenerateCreateTable(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.DropTable =>
                (statement = GenerateDropTable(
                    targetDatabaseName,
                    operation)) is not null,

            SchemaChangeKind.AddColumn =>
                TryGenerateAddColumn(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.DropColumn =>
                (statement = GenerateDropColumn(
                    targetDatabaseName,
                    operation)) is not null,

            SchemaChangeKind.AlterColumn =>
                TryGenerateAlterColumn(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.AddPrimaryKey =>
                TryGenerateAddPrimaryKey(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.DropPrimaryKey =>
                (statement = GenerateDropPrimaryKey(
                    targetDatabaseName,
                    operation)) is not null,

            SchemaChangeKind.AlterPrimaryKey =>
                TryGenerateAlterPrimaryKey(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.CreateIndex =>
                TryGenerateCreateIndex(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.DropIndex =>
                (statement = GenerateDropIndex(
                    targetDatabaseName,
                    operation)) is not null,

            SchemaChangeKind.RecreateIndex =>
                TryGenerateRecreateIndex(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.AlterTableOptions =>
                TryGenerateAlterTableOptions(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.AddForeignKey =>
                TryGenerateAddForeignKey(
                    targetDatabaseName,
                    operation,
                    out statement,
                    out issue),

            SchemaChangeKind.DropForeignKey =>
                (statement = GenerateDropForeignKey(
                    targetDatabaseName,
                    operation)) is not null,

            _ => throw new ArgumentOutOfRangeException(
                nameof(operation.Kind),
                operation.Kind,
                "Die Änderungsart wird nicht unterstützt.")
        };
    }

    /// <summary>
    /// Builds a full CREATE TABLE from the source table: one line per column, then one per index,
    /// then the table options. Any column rule, index or option that cannot be expressed blocks the
    /// whole table, so no partial table is produced. Foreign keys are not part of this statement.
    /// </summary>
    private bool TryGenerateCreateTable(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var sourceTable = operation.SourceTable
                          ?? throw new InvalidOperationException(
                              "Die Quelltabellendefinition fehlt.");

        // MySQL does not accept a table without columns, so this case becomes an issue instead of
        // invalid SQL.
        if (sourceTable.Columns.Count == 0)
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                "Eine Tabelle ohne Spalten kann nicht automatisch erzeugt werden.");

            return false;
        }

        // Every AUTO_INCREMENT column must be the first column of some index of the new table,
        // which MySQL requires of such columns. Example: a column id with the index (tenant_id,
        // id) fails the check, while the index (id, tenant_id) passes.
        foreach (var column in sourceTable.Columns)
        {
            if (!column.IsAutoIncrement)
            {
                continue;
            }

            if (!HasLeadingIndex(sourceTable, column.Name))
            {
                statement = null;
                // With includeMessageInScript set to false, the operation is still listed among
                // the ungenerated changes in the script header, but this message appears only in
                // the returned issues.
                issue = CreateBlockingIssue(
                    operation,
                    $"Die AUTO_INCREMENT-Spalte „{column.Name}“ ist nicht " +
                    "der erste Bestandteil eines Index.",
                    includeMessageInScript: false);

                return false;
            }
        }

        // Each definition is indented four spaces. includePosition is false here, whereas every
        // ALTER path in this class passes true.
        var definitions = sourceTable.Columns
            .Select(column =>
                "    " + _columnDefinitionBuilder.Build(
                        column,
                        sourceTable,
                        includePosition: false))
            .ToList();

        // Indexes follow the columns in their declared order. The first index the builder rejects
        // stops generation, and its message is included in the issue.
        foreach (var index in sourceTable.Indexes)
        {
            if (!_indexDefinitionBuilder.TryBuild(
                    index,
                    out var indexDefinition,
                    out var indexIssueMessage))
            {
                statement = null;
                issue = CreateBlockingIssue(
                    operation,
                    $"Der Index „{index.Name}“ konnte " +
                    $"nicht erzeugt werden: {indexIssueMessage}");

                return false;
            }

            definitions.Add("    " + indexDefinition);
        }

        // Table names are always qualified with the target database name, so the statements do not
        // rely on the session's current database.
        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                sourceTable.Name);

        // If the builder fails without a message, a generic text is used so the issue is never
        // empty.
        if (!_tableOptionsBuilder.TryBuildCreateOptions(
                sourceTable,
                out var tableOptionsSql,
                out var tableOptionIssueMessage))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                tableOptionIssueMessage
                ?? "Die Tabelleneigenschaften konnten nicht erzeugt werden.");

            return false;
        }

        // Layout example: columns a and b with index ix give "CREATE TABLE name", then "(", then
        // three indented definitions separated by a comma and a line break, then ")". The options
        // follow on a new line only when there are any, and the semicolon comes last.
        var sql = new StringBuilder();

        sql.AppendLine(
            $"CREATE TABLE {quotedTableName}");

        sql.AppendLine("(");

        sql.AppendLine(
            string.Join(
                $",{Environment.NewLine}",
                definitions));

        sql.Append(')');

        if (!string.IsNullOrWhiteSpace(tableOptionsSql))
        {
            sql.AppendLine();
            sql.Append(tableOptionsSql);
        }

        sql.Append(';');

        statement = sql.ToString();
        issue = null;

        return true;
    }

    /// <summary>
    /// Needs only the table name, so it cannot block.
    /// </summary>
    private static string GenerateDropTable(
        string targetDatabaseName,
        SchemaChangeOperation operation)
    {
        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        return $"DROP TABLE {quotedTableName};";
    }

    private bool TryGenerateAddColumn(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var table = operation.SourceTable
                    ?? throw new InvalidOperationException(
                        "Die Quelltabellendefinition fehlt.");

        var column = operation.SourceColumn
                     ?? throw new InvalidOperationException(
                         "Die Quellspaltendefinition fehlt.");

        // An added AUTO_INCREMENT column only reaches this point when the pairing step found no
        // unconsumed matching primary key operation, because such a AddColumn operation is
        // always tried for pairing first. Added alone, it would lack the key MySQL requires, so it
        // is blocked, and the message asks for the key operation to be selected too.
        if (column.IsAutoIncrement)
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                "Eine neue AUTO_INCREMENT-Spalte benötigt im selben " +
                "ALTER-TABLE-Statement einen passenden Primärschlüssel. " +
                "Wähle die zugehörige Primärschlüsseloperation mit aus " +
                "oder prüfe die Änderung manuell.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        var columnDefinition =
            _columnDefinitionBuilder.Build(
                column,
                table,
                includePosition: true);

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    ADD COLUMN {columnDefinition};";

        issue = null;

        return true;
    }

    /// <summary>
    /// A missing column name throws instead of becoming an issue.
    /// </summary>
    private static string GenerateDropColumn(
        string targetDatabaseName,
        SchemaChangeOperation operation)
    {
        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        var quotedColumnName =
            MySqlIdentifierQuoter.Quote(
                operation.ColumnName
                ?? throw new InvalidOperationException(
                    "Der Spaltenname fehlt."));

        return
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    DROP COLUMN {quotedColumnName};";
    }

    /// <summary>
    /// Changes an existing column to its source definition. The current table's indexes decide
    /// whether AUTO_INCREMENT can be added, because that is the table the ALTER runs against.
    /// </summary>
    private bool TryGenerateAlterColumn(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var sourceTable = operation.SourceTable
                          ?? throw new InvalidOperationException(
                              "Die Quelltabellendefinition fehlt.");

        var targetTable = operation.TargetTable
                          ?? throw new InvalidOperationException(
                              "Die Zieltabellendefinition fehlt.");

        var sourceColumn = operation.SourceColumn
                           ?? throw new InvalidOperationException(
                               "Die Quellspaltendefinition fehlt.");

        var targetColumn = operation.TargetColumn
                           ?? throw new InvalidOperationException(
                               "Die Zielspaltendefinition fehlt.");

        // This is the same condition under which IsAutoIncrementColumnChange accepts a
        // AlterColumn operation, so it is reached only when pairing found no partner. If the
        // column already had AUTO_INCREMENT, or the current table already has an index led by it,
        // the change goes ahead.
        if (sourceColumn.IsAutoIncrement
            && !targetColumn.IsAutoIncrement
            && !HasLeadingIndex(targetTable, sourceColumn.Name))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                "AUTO_INCREMENT kann nicht hinzugefügt werden, weil im " +
                "aktuellen Zielschema kein Index mit dieser Spalte als " +
                "erstem Bestandteil vorhanden ist.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        var columnDefinition =
            _columnDefinitionBuilder.Build(
                sourceColumn,
                sourceTable,
                includePosition: true);

        string alterClause;

        // The comparison is ordinal, so a case-only rename also uses CHANGE COLUMN. Example:
        // current name "userid" and wanted name "UserId" give CHANGE COLUMN with the quoted
        // current name, followed by the definition built from the wanted column. Identical names
        // give MODIFY COLUMN.
        if (!string.Equals(
                sourceColumn.Name,
                targetColumn.Name,
                StringComparison.Ordinal))
        {
            var quotedTargetColumnName =
                MySqlIdentifierQuoter.Quote(targetColumn.Name);

            alterClause =
                $"CHANGE COLUMN {quotedTargetColumnName} " +
                $"{columnDefinition}";
        }
        else
        {
            alterClause =
                $"MODIFY COLUMN {columnDefinition}";
        }

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    {alterClause};";

        issue = null;

        return true;
    }

    /// <summary>
    /// Every issue created in this class is Blocking. includeMessageInScript defaults to true, so
    /// the message is written under the blocked operation in the script header unless a caller
    /// passes false.
    /// </summary>
    private static SqlGenerationIssue CreateBlockingIssue(
        SchemaChangeOperation operation,
        string message,
        bool includeMessageInScript = true)
    {
        return new SqlGenerationIssue(
            SqlGenerationIssueSeverity.Blocking,
            operation,
            message,
            includeMessageInScript);
    }

    /// <summary>
    /// Renders the script in a fixed order: four header comment lines, then the optional list of
    /// blocked operations, then either a notice that nothing is executable or each statement. Each
    /// statement is preceded by its risk and description comments and followed by a blank line.
    /// Every non-SQL line starts with "-- ", so it is a MySQL comment.
    /// </summary>
    private string BuildScript(
        string targetDatabaseName,
        IReadOnlyList<GeneratedStatement> statements,
        IReadOnlyList<SqlGenerationIssue> issues)
    {
        var script = new StringBuilder();

        script.AppendLine($"-- {_scriptTextProvider.ScriptTitle}");
        // Quoted with the same quoter as the statements, so the header shows the name in the form
        // used below.
        var quotedTargetDatabaseName =
            MySqlIdentifierQuoter.Quote(targetDatabaseName);

        script.AppendLine(
            "-- " + _scriptTextProvider.FormatTargetDatabase(
                quotedTargetDatabaseName));
        script.AppendLine($"-- {_scriptTextProvider.ReviewBeforeExecution}");
        script.AppendLine(
            $"-- {_scriptTextProvider.CurrentLimitationsNotice}");

        script.AppendLine();

        // Blocked operations are listed above all statements. Each gets the provider's line for
        // the operation and, unless suppressed, the issue message.
        if (issues.Count > 0)
        {
            script.AppendLine(
                $"-- {_scriptTextProvider.UngeneratedChangesTitle}");

            foreach (var issue in issues)
            {
                script.AppendLine(
                    "-- " + _scriptTextProvider.FormatBlockedOperation(
                        issue.Operation));

                if (issue.IncludeMessageInScript)
                {
                    script.AppendLine($"-- {issue.Message}");
                }
            }

            script.AppendLine();
        }

        // With no statements, the script consists only of the header, the issue list and this
        // notice.
        if (statements.Count == 0)
        {
            script.AppendLine(
                $"-- {_scriptTextProvider.NoExecutableStatements}");

            return script.ToString();
        }

        // Risk and description come from the operation stored with each statement. For a combined
        // AUTO_INCREMENT and primary key statement, that is the column operation, so the key
        // operation gets no lines of its own.
        foreach (var statement in statements)
        {
            script.AppendLine(
                "-- " + _scriptTextProvider.GetRiskText(
                    statement.Operation.Risk));

            script.AppendLine(
                "-- " + _scriptTextProvider.GetOperationDescription(
                    statement.Operation));

            script.AppendLine(statement.Sql);
            script.AppendLine();
        }

        return script.ToString();
    }

    /// <summary>
    /// Pairs generated SQL with the operation whose risk and description label it in the script.
    /// </summary>
    private sealed record GeneratedStatement(
        SchemaChangeOperation Operation,
        string Sql);

    /// <summary>
    /// True when some index of the table has the column as its first column, compared ignoring
    /// case; an index with no columns never counts. Example: the indexes (a, b) and (c) make a and
    /// c leading columns, but not b.
    /// </summary>
    private static bool HasLeadingIndex(
        DatabaseTable table,
        string columnName)
    {
        return table.Indexes.Any(index =>
            index.Columns.Count > 0
            && string.Equals(
                index.Columns[0].ColumnName,
                columnName,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds one ALTER TABLE for an AUTO_INCREMENT column together with the primary key it needs.
    /// Returns false when no unconsumed pair includes the operation at operationIndex, leaving all
    /// out values empty for the fallback. Returns true with a statement on success, or true with
    /// only an issue when the key cannot be built. In both true cases, both operations are marked
    /// consumed.
    /// </summary>
    private bool TryGenerateAutoIncrementPrimaryKeyStatement(
        string targetDatabaseName,
        IReadOnlyList<SchemaChangeOperation> operations,
        bool[] consumedOperations,
        int operationIndex,
        out SchemaChangeOperation statementOperation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        // null! satisfies the non-nullable out parameter. Generate overwrites it after a false
        // result and reads it only together with a non-null statement.
        statementOperation = null!;
        statement = null;
        issue = null;

        var operation = operations[operationIndex];

        if (!TryFindAutoIncrementPrimaryKeyPair(
                operations,
                consumedOperations,
                operationIndex,
                out var columnOperationIndex,
                out var primaryKeyOperationIndex))
        {
            return false;
        }

        // Whichever of the two came first, the column details always come from the column
        // operation and the key from the primary key operation.
        var columnOperation = operations[columnOperationIndex];
        var primaryKeyOperation = operations[primaryKeyOperationIndex];

        var sourceColumn = columnOperation.SourceColumn
                           ?? throw new InvalidOperationException(
                               "Die Quellspaltendefinition fehlt.");

        var sourceTable = columnOperation.SourceTable
                          ?? throw new InvalidOperationException(
                              "Die Quelltabellendefinition fehlt.");

        var sourceIndex = primaryKeyOperation.SourceIndex
                          ?? throw new InvalidOperationException(
                              "Die Primärschlüsseldefinition fehlt.");

        if (!_indexDefinitionBuilder.TryBuild(
                sourceIndex,
                out var primaryKeyDefinition,
                out var primaryKeyIssueMessage))
        {
            // The issue is reported against the operation at operationIndex, which may be either
            // partner. The other partner is consumed without an issue of its own, so one blocked
            // line covers both.
            issue = CreateBlockingIssue(
                operation,
                primaryKeyIssueMessage
                ?? "Der Primärschlüssel konnte nicht erzeugt werden.");

            consumedOperations[columnOperationIndex] = true;
            consumedOperations[primaryKeyOperationIndex] = true;

            return true;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                columnOperation.TableName);

        var clauses = new List<string>();

        // A replaced key is dropped in the same statement, before the column clause and the new
        // key. Example: a PrimaryKeyChanged paired with a renamed column gives the clauses DROP
        // PRIMARY KEY, CHANGE COLUMN and ADD with the key, joined by a comma, a line break and
        // four spaces.
        if (primaryKeyOperation.Kind
            == SchemaChangeKind.AlterPrimaryKey)
        {
            clauses.Add("DROP PRIMARY KEY");
        }

        clauses.Add(
            CreateColumnChangeClause(
                columnOperation,
                sourceTable,
                sourceColumn));

        clauses.Add(
            $"ADD {primaryKeyDefinition}");

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    {string.Join($",{Environment.NewLine}    ", clauses)};";

        consumedOperations[columnOperationIndex] = true;
        consumedOperations[primaryKeyOperationIndex] = true;

        // Labels the statement with the column operation, whose risk and description BuildScript
        // then prints.
        statementOperation = columnOperation;

        return true;
    }

    /// <summary>
    /// Decides the role of the current operation. An AUTO_INCREMENT column change looks for a
    /// primary key partner, a key addition or replacement looks for a column partner, and any other
    /// kind has no partner. Both indexes stay -1 unless a partner is found.
    /// </summary>
    private static bool TryFindAutoIncrementPrimaryKeyPair(
        IReadOnlyList<SchemaChangeOperation> operations,
        IReadOnlyList<bool> consumedOperations,
        int operationIndex,
        out int columnOperationIndex,
        out int primaryKeyOperationIndex)
    {
        columnOperationIndex = -1;
        primaryKeyOperationIndex = -1;

        var operation = operations[operationIndex];

        if (IsAutoIncrementColumnChange(operation))
        {
            columnOperationIndex = operationIndex;

            primaryKeyOperationIndex =
                FindMatchingPrimaryKeyOperationIndex(
                    operations,
                    consumedOperations,
                    operationIndex,
                    operation);
        }
        else if (IsPrimaryKeyCreationOrReplacement(operation))
        {
            primaryKeyOperationIndex = operationIndex;

            columnOperationIndex =
                FindMatchingAutoIncrementColumnOperationIndex(
                    operations,
                    consumedOperations,
                    operationIndex,
                    operation);
        }

        return columnOperationIndex >= 0
               && primaryKeyOperationIndex >= 0;
    }

    /// <summary>
    /// Scans the whole list from the start, not only later entries, skipping the column itself and
    /// any consumed entry. The first match wins, so when two key operations match, the earlier one
    /// is used.
    /// </summary>
    private static int FindMatchingPrimaryKeyOperationIndex(
        IReadOnlyList<SchemaChangeOperation> operations,
        IReadOnlyList<bool> consumedOperations,
        int columnOperationIndex,
        SchemaChangeOperation columnOperation)
    {
        for (var index = 0; index < operations.Count; index++)
        {
            if (index == columnOperationIndex
                || consumedOperations[index])
            {
                continue;
            }

            var candidate = operations[index];

            if (IsMatchingPrimaryKeyOperation(
                    candidate,
                    columnOperation))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Mirrors the search above from the key's side. A candidate must itself qualify as an
    /// AUTO_INCREMENT column change and pass the same matching rule, so both searches agree on
    /// which pairs exist.
    /// </summary>
    private static int FindMatchingAutoIncrementColumnOperationIndex(
        IReadOnlyList<SchemaChangeOperation> operations,
        IReadOnlyList<bool> consumedOperations,
        int primaryKeyOperationIndex,
        SchemaChangeOperation primaryKeyOperation)
    {
        for (var index = 0; index < operations.Count; index++)
        {
            if (index == primaryKeyOperationIndex
                || consumedOperations[index])
            {
                continue;
            }

            var candidate = operations[index];

            if (!IsAutoIncrementColumnChange(candidate))
            {
                continue;
            }

            if (IsMatchingPrimaryKeyOperation(
                    primaryKeyOperation,
                    candidate))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Table names must match exactly (ordinal), while the column is compared with the key's first
    /// column ignoring case. Example: a key (Id, Tenant) on table Orders matches an AUTO_INCREMENT
    /// column "id" on Orders. It does not match one on "orders", nor a column named Tenant.
    /// </summary>
    private static bool IsMatchingPrimaryKeyOperation(
        SchemaChangeOperation primaryKeyOperation,
        SchemaChangeOperation columnOperation)
    {
        if (!IsPrimaryKeyCreationOrReplacement(primaryKeyOperation))
        {
            return false;
        }

        if (!string.Equals(
                primaryKeyOperation.TableName,
                columnOperation.TableName,
                StringComparison.Ordinal))
        {
            return false;
        }

        var primaryKey = primaryKeyOperation.SourceIndex;
        var column = columnOperation.SourceColumn;

        if (primaryKey is null || column is null)
        {
            return false;
        }

        return IsLeadingColumn(primaryKey, column.Name);
    }

    /// <summary>
    /// Only additions and replacements create a key in the statement, so PrimaryKeyRemoved never
    /// pairs.
    /// </summary>
    private static bool IsPrimaryKeyCreationOrReplacement(
        SchemaChangeOperation operation)
    {
        return operation.Kind == SchemaChangeKind.AddPrimaryKey
               || operation.Kind == SchemaChangeKind.AlterPrimaryKey;
    }

    /// <summary>
    /// Decides which column operations qualify for pairing: every added AUTO_INCREMENT column, and
    /// a changed column that gains AUTO_INCREMENT while the current table has no index led by it. A
    /// change where the column already had AUTO_INCREMENT, or where an existing index already leads
    /// with it, is handled alone by TryGenerateAlterColumn.
    /// </summary>
    private static bool IsAutoIncrementColumnChange(
        SchemaChangeOperation operation)
    {
        if (operation.SourceColumn?.IsAutoIncrement != true)
        {
            return false;
        }

        if (operation.Kind == SchemaChangeKind.AddColumn)
        {
            return true;
        }

        if (operation.Kind != SchemaChangeKind.AlterColumn)
        {
            return false;
        }

        if (operation.TargetColumn?.IsAutoIncrement == true)
        {
            return false;
        }

        // Without the current table the index check cannot run, so the operation is not paired. It
        // falls through to TryGenerateAlterColumn, which throws for the missing target table.
        if (operation.TargetTable is null)
        {
            return false;
        }

        return !HasLeadingIndex(
            operation.TargetTable,
            operation.SourceColumn.Name);
    }

    /// <summary>
    /// Makes the same ADD, MODIFY or CHANGE choice as the single-column methods, for use inside the
    /// combined statement. Because the method is static, it creates its own column builder.
    /// </summary>
    private static string CreateColumnChangeClause(
        SchemaChangeOperation operation,
        DatabaseTable sourceTable,
        DatabaseColumn sourceColumn)
    {
        var columnBuilder = new MySqlColumnDefinitionBuilder();

        var columnDefinition = columnBuilder.Build(
            sourceColumn,
            sourceTable,
            includePosition: true);

        if (operation.Kind == SchemaChangeKind.AddColumn)
        {
            return $"ADD COLUMN {columnDefinition}";
        }

        var targetColumn = operation.TargetColumn
                           ?? throw new InvalidOperationException(
                               "Die Zielspaltendefinition fehlt.");

        if (string.Equals(
                sourceColumn.Name,
                targetColumn.Name,
                StringComparison.Ordinal))
        {
            return $"MODIFY COLUMN {columnDefinition}";
        }

        var quotedTargetName =
            MySqlIdentifierQuoter.Quote(targetColumn.Name);

        return $"CHANGE COLUMN {quotedTargetName} {columnDefinition}";
    }

    /// <summary>
    /// Applies the same rule as HasLeadingIndex to one given index.
    /// </summary>
    private static bool IsLeadingColumn(
        DatabaseIndex index,
        string columnName)
    {
        return index.Columns.Count > 0
               && string.Equals(
                   index.Columns[0].ColumnName,
                   columnName,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a primary key that has no AUTO_INCREMENT partner. The index builder produces the whole
    /// clause after ADD, and a rejected key becomes a blocking issue.
    /// </summary>
    private bool TryGenerateAddPrimaryKey(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var index = operation.SourceIndex
                    ?? throw new InvalidOperationException(
                        "Die Primärschlüsseldefinition fehlt.");

        if (!_indexDefinitionBuilder.TryBuild(
                index,
                out var indexDefinition,
                out var issueMessage))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                issueMessage
                ?? "Der Primärschlüssel konnte nicht erzeugt werden.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    ADD {indexDefinition};";

        issue = null;

        return true;
    }

    /// <summary>
    /// Drops whichever primary key the table has. No key name is needed, so this cannot block.
    /// </summary>
    private static string GenerateDropPrimaryKey(
        string targetDatabaseName,
        SchemaChangeOperation operation)
    {
        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        return
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            "    DROP PRIMARY KEY;";
    }

    /// <summary>
    /// Drop and add share one ALTER TABLE, with the drop first, since a table holds only one
    /// primary key and the new one cannot be added beside the old.
    /// </summary>
    private bool TryGenerateAlterPrimaryKey(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var sourceIndex = operation.SourceIndex
                          ?? throw new InvalidOperationException(
                              "Die neue Primärschlüsseldefinition fehlt.");

        if (!_indexDefinitionBuilder.TryBuild(
                sourceIndex,
                out var indexDefinition,
                out var issueMessage))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                issueMessage
                ?? "Der Primärschlüssel konnte nicht erzeugt werden.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            "    DROP PRIMARY KEY," + Environment.NewLine +
            $"    ADD {indexDefinition};";

        issue = null;

        return true;
    }

    /// <summary>
    /// The builder's output follows ADD, in the same form used inside CREATE TABLE.
    /// </summary>
    private bool TryGenerateCreateIndex(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var index = operation.SourceIndex
                    ?? throw new InvalidOperationException(
                        "Die Indexdefinition fehlt.");

        if (!_indexDefinitionBuilder.TryBuild(
                index,
                out var indexDefinition,
                out var issueMessage))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                issueMessage
                ?? "Der Index konnte nicht erzeugt werden.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    ADD {indexDefinition};";

        issue = null;

        return true;
    }

    /// <summary>
    /// Uses the current (target) index because only its name is needed; the wanted definition plays
    /// no part here.
    /// </summary>
    private static string GenerateDropIndex(
        string targetDatabaseName,
        SchemaChangeOperation operation)
    {
        var index = operation.TargetIndex
                    ?? throw new InvalidOperationException(
                        "Die Zielindexdefinition fehlt.");

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        var quotedIndexName =
            MySqlIdentifierQuoter.Quote(index.Name);

        return
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    DROP INDEX {quotedIndexName};";
    }

    /// <summary>
    /// Drops the current index by its current name and adds the source definition in the same ALTER
    /// TABLE, so the old and new names may differ. The builder is checked first, so nothing is
    /// generated when the replacement cannot be built.
    /// </summary>
    private bool TryGenerateRecreateIndex(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var sourceIndex = operation.SourceIndex
                          ?? throw new InvalidOperationException(
                              "Die neue Indexdefinition fehlt.");

        var targetIndex = operation.TargetIndex
                          ?? throw new InvalidOperationException(
                              "Die bisherige Indexdefinition fehlt.");

        if (!_indexDefinitionBuilder.TryBuild(
                sourceIndex,
                out var indexDefinition,
                out var issueMessage))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                issueMessage
                ?? "Der Index konnte nicht erzeugt werden.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        var quotedTargetName =
            MySqlIdentifierQuoter.Quote(targetIndex.Name);

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    DROP INDEX {quotedTargetName}," + Environment.NewLine +
            $"    ADD {indexDefinition};";

        issue = null;

        return true;
    }

    /// <summary>
    /// Emits only what the options builder reports as differing between the wanted and the current
    /// table.
    /// </summary>
    private bool TryGenerateAlterTableOptions(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        // These checks repeat those in Generate; for calls coming through Generate they always
        // pass.
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDatabaseName);
        ArgumentNullException.ThrowIfNull(operation);

        var sourceTable = operation.SourceTable
                          ?? throw new InvalidOperationException(
                              "Die Quelltabellendefinition fehlt.");

        var targetTable = operation.TargetTable
                          ?? throw new InvalidOperationException(
                              "Die Zieltabellendefinition fehlt.");

        if (!_tableOptionsBuilder.TryBuildAlterOptions(
                sourceTable,
                targetTable,
                out var alterOptionsSql,
                out var issueMessage))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                issueMessage
                ?? "Die Tabelleneigenschaften konnten nicht erzeugt werden.");

            return false;
        }

        // An empty difference is treated as blocking rather than emitting an ALTER TABLE with no
        // clause, so the operation appears in the blocked list.
        if (string.IsNullOrWhiteSpace(alterOptionsSql))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                "Es wurden keine abweichenden Tabelleneigenschaften gefunden.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    {alterOptionsSql};";

        issue = null;

        return true;
    }

    /// <summary>
    /// Besides the key itself, the foreign key builder receives the source table and the target
    /// database name; its complete clause follows ADD.
    /// </summary>
    private bool TryGenerateAddForeignKey(
        string targetDatabaseName,
        SchemaChangeOperation operation,
        out string? statement,
        out SqlGenerationIssue? issue)
    {
        var sourceTable = operation.SourceTable
                          ?? throw new InvalidOperationException(
                              "Die Quelltabellendefinition fehlt.");

        var sourceForeignKey = operation.SourceForeignKey
                               ?? throw new InvalidOperationException(
                                   "Die Fremdschlüsseldefinition fehlt.");

        if (!_foreignKeyDefinitionBuilder.TryBuild(
                sourceForeignKey,
                sourceTable,
                targetDatabaseName,
                out var foreignKeyDefinition,
                out var issueMessage))
        {
            statement = null;
            issue = CreateBlockingIssue(
                operation,
                issueMessage
                ?? "Der Fremdschlüssel konnte nicht erzeugt werden.");

            return false;
        }

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        statement =
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    ADD {foreignKeyDefinition};";

        issue = null;

        return true;
    }

    /// <summary>
    /// Uses only the constraint name of the current foreign key, so this cannot block; a missing
    /// current definition throws instead.
    /// </summary>
    private static string GenerateDropForeignKey(
        string targetDatabaseName,
        SchemaChangeOperation operation)
    {
        var targetForeignKey = operation.TargetForeignKey
                               ?? throw new InvalidOperationException(
                                   "Die Ziel-Fremdschlüsseldefinition fehlt.");

        var quotedTableName =
            MySqlIdentifierQuoter.QuoteQualified(
                targetDatabaseName,
                operation.TableName);

        var quotedConstraintName =
            MySqlIdentifierQuoter.Quote(targetForeignKey.Name);

        return
            $"ALTER TABLE {quotedTableName}" + Environment.NewLine +
            $"    DROP FOREIGN KEY {quotedConstraintName};";
    }
}
