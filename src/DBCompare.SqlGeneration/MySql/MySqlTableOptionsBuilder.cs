/*
 * Builds MySQL/MariaDB table option clauses of the form "NAME = value" from a table's engine,
 * default character set and default collation: all present values for a new table, or only the
 * values that differ from the target for an ALTER. Both methods send each value through
 * TryAddOption, which skips blank values and rejects anything but letters, digits and underscores.
 * The first rejected value stops the build, leaves options empty and returns the message in issue.
 */
namespace DBCompare.SqlGeneration.MySql;

internal sealed class MySqlTableOptionsBuilder
{
    /// <summary>
    /// Creates validated table options for a new MySQL/MariaDB table.
    /// </summary>
    public bool TryBuildCreateOptions(
        DBCompare.Core.Models.DatabaseTable table,
        out string options,
        out string? issue)
    {
        ArgumentNullException.ThrowIfNull(table);

        var parts = new List<string>();

        // Options are checked in the fixed order engine, character set, collation, so a rejected
        // engine is reported before the later values are examined.
        if (!TryAddOption(parts, "ENGINE", table.Engine, out issue))
        {
            options = string.Empty;
            return false;
        }

        if (!TryAddOption(
                parts,
                "DEFAULT CHARACTER SET",
                table.DefaultCharacterSetName,
                out issue))
        {
            options = string.Empty;
            return false;
        }

        if (!TryAddOption(
                parts,
                "COLLATE",
                table.DefaultCollationName,
                out issue))
        {
            options = string.Empty;
            return false;
        }

        // Create options go one per line, e.g. "ENGINE = InnoDB" then "COLLATE = utf8mb4_bin";
        // when every value is blank the result is an empty string and the method still returns
        // true.
        options = string.Join(Environment.NewLine, parts);
        issue = null;

        return true;
    }

    /// <summary>
    /// Creates validated ALTER TABLE table options that differ between the
    /// source metadata stored in the comparison and the live target database.
    /// </summary>
    public bool TryBuildAlterOptions(
        DBCompare.Core.Models.DatabaseTable sourceTable,
        DBCompare.Core.Models.DatabaseTable targetTable,
        out string options,
        out string? issue)
    {
        ArgumentNullException.ThrowIfNull(sourceTable);
        ArgumentNullException.ThrowIfNull(targetTable);

        var parts = new List<string>();

        // The comparison ignores case, so "InnoDB" against "innodb" adds nothing; a differing but
        // blank source value is skipped by TryAddOption and adds no clause.
        if (!string.Equals(
                sourceTable.Engine,
                targetTable.Engine,
                StringComparison.OrdinalIgnoreCase)
            && !TryAddOption(
                parts,
                "ENGINE",
                sourceTable.Engine,
                out issue))
        {
            options = string.Empty;
            return false;
        }

        if (!string.Equals(
                sourceTable.DefaultCharacterSetName,
                targetTable.DefaultCharacterSetName,
                StringComparison.OrdinalIgnoreCase)
            && !TryAddOption(
                parts,
                "DEFAULT CHARACTER SET",
                sourceTable.DefaultCharacterSetName,
                out issue))
        {
            options = string.Empty;
            return false;
        }

        if (!string.Equals(
                sourceTable.DefaultCollationName,
                targetTable.DefaultCollationName,
                StringComparison.OrdinalIgnoreCase)
            && !TryAddOption(
                parts,
                "COLLATE",
                sourceTable.DefaultCollationName,
                out issue))
        {
            options = string.Empty;
            return false;
        }

        // Alter options are comma separated with an indented continuation, e.g. "ENGINE = InnoDB,"
        // then a new line with "    COLLATE = utf8mb4_bin"; with no differences the result is an
        // empty string and true.
        options = string.Join("," + Environment.NewLine + "    ", parts);
        issue = null;

        return true;
    }

    private static bool TryAddOption(
        ICollection<string> parts,
        string optionName,
        string? value,
        out string? issue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            issue = null;
            return true;
        }

        if (!IsValidOptionToken(value))
        {
            issue = $"Der Wert „{value}“ für " +
                $"„{optionName}“ enthält nicht " +
                "unterstützte Zeichen.";

            return false;
        }

        parts.Add(optionName + " = " + value);
        issue = null;

        return true;
    }

    private static bool IsValidOptionToken(string value)
    {
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII; values such as
        // "utf8mb4-bin", or ones with a space or a quote, are rejected.
        return value.All(character =>
            char.IsLetterOrDigit(character) ||
            character == '_');
    }
}
