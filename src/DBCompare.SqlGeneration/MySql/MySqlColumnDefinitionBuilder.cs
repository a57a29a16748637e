/*
 * Renders one column as a MySQL column definition: the backtick-quoted name, the raw column type,
 * an optional character set and collation, nullability, a default, ON UPDATE, AUTO_INCREMENT and,
 * on request, a FIRST or AFTER position clause. Build collects these pieces in that fixed order
 * and joins them with single spaces. FormatDefaultValue decides whether a default is emitted as
 * written, wrapped in parentheses as an expression, or escaped and quoted as a string literal. The
 * position clause finds the column in the source table so that the column before it can be named.
 */
using System.Globalization;
using System.Linq;
using DBCompare.Core.Models;

namespace DBCompare.SqlGeneration.MySql;

/// <summary>
/// Erzeugt MySQL-Spaltendefinitionen aus importiertem Spaltenmetadaten.
/// </summary>
internal sealed class MySqlColumnDefinitionBuilder
{
    /// <summary>
    /// Erstellt eine Spaltendefinition.
    /// </summary>
    /// <param name="column">Die zu erstellende Spalte.</param>
    /// <param name="sourceTable">
    /// Die Tabelle, aus der die Spalte stammt.
    /// </param>
    /// <param name="includePosition">
    /// Gibt an, ob die relative Position in der SQL-Definition enthalten sein
    /// soll.
    /// </param>
    /// <returns>Die erzeugte MySQL-Definition.</returns>
    public string Build(
        DatabaseColumn column,
        DatabaseTable sourceTable,
        bool includePosition)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(sourceTable);

        // ColumnType is emitted verbatim, so any length, precision or other text stored in the
        // metadata appears exactly as imported.
        List<string> components =
        [
            MySqlIdentifierQuoter.Quote(column.Name),
            column.ColumnType
        ];

        if (!string.IsNullOrWhiteSpace(column.CharacterSetName))
        {
            components.Add(
                $"CHARACTER SET {MySqlIdentifierQuoter.Quote(column.CharacterSetName)}");
        }

        if (!string.IsNullOrWhiteSpace(column.CollationName))
        {
            components.Add(
                $"COLLATE {MySqlIdentifierQuoter.Quote(column.CollationName)}");
        }

        // Nullability is always written out, so every definition states NULL or NOT NULL
        // explicitly.
        components.Add(column.IsNullable ? "NULL" : "NOT NULL");

        if (column.DefaultValue is not null)
        {
            components.Add($"DEFAULT {FormatDefaultValue(column)}");
        }

        if (!string.IsNullOrWhiteSpace(column.OnUpdateExpression))
        {
            // The ON UPDATE expression is inserted unquoted and unchanged.
            components.Add($"ON UPDATE {column.OnUpdateExpression}");
        }

        if (column.IsAutoIncrement)
        {
            components.Add("AUTO_INCREMENT");
        }

        // When requested, the position clause is appended last, after AUTO_INCREMENT.
        if (includePosition)
        {
            components.Add(CreatePositionClause(column, sourceTable));
        }

        return string.Join(" ", components);
    }

    private static string FormatDefaultValue(DatabaseColumn column)
    {
        // Build calls this only after checking DefaultValue for null, so the throw is reached only
        // by a direct call without a default.
        string defaultValue = column.DefaultValue
            ?? throw new InvalidOperationException(
                "Es ist kein Standardwert vorhanden.");

        // A default flagged as an expression always goes through FormatExpression, whatever the
        // column's data type.
        if (column.IsDefaultValueExpression)
        {
            return FormatExpression(defaultValue);
        }

        // A literal CURRENT_TIMESTAMP default stays bare only on timestamp or datetime columns. On
        // a varchar column the same text becomes the string 'CURRENT_TIMESTAMP'.
        if (IsCurrentTimestampExpression(defaultValue)
            && IsTimestampDataType(column.DataType))
        {
            return defaultValue;
        }

        // A number stays bare only when both the type and the value agree: 42 on an int column
        // stays 42, while 42 on a varchar column becomes '42'.
        if (NumericDataTypes.Contains(column.DataType)
            && IsNumericLiteral(defaultValue))
        {
            return defaultValue;
        }

        if (string.Equals(
                column.DataType,
                "bit",
                StringComparison.OrdinalIgnoreCase)
            && IsBitLiteral(defaultValue))
        {
            return defaultValue;
        }

        return QuoteStringLiteral(defaultValue);
    }

    private static string FormatExpression(string expression)
    {
        string trimmed = expression.Trim();

        // CURRENT_TIMESTAMP forms such as CURRENT_TIMESTAMP(3) are returned trimmed and without
        // added parentheses.
        if (IsCurrentTimestampExpression(trimmed))
        {
            return trimmed;
        }

        // Text that is already wrapped, such as (uuid()), is kept as it is; anything else, such as
        // uuid() or (a) + (b), is wrapped: (uuid()), ((a) + (b)).
        if (MySqlIndexDefinitionBuilder.IsEnclosedInParentheses(trimmed))
        {
            return trimmed;
        }

        return $"({trimmed})";
    }

    private static bool IsTimestampDataType(string dataType)
    {
        return dataType.Equals("timestamp", StringComparison.OrdinalIgnoreCase)
            || dataType.Equals("datetime", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCurrentTimestampExpression(string value)
    {
        // Spaces are stripped before comparing, so "CURRENT_TIMESTAMP ( 3 )" and
        // "current_timestamp(6)" both match.
        string normalized = value.Replace(
            " ",
            string.Empty,
            StringComparison.Ordinal);

        if (normalized.Equals(
                "CURRENT_TIMESTAMP",
                StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(
                "CURRENT_TIMESTAMP()",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return normalized.StartsWith(
            "CURRENT_TIMESTAMP(",
            StringComparison.OrdinalIgnoreCase)
            && normalized.EndsWith(')');
    }

    private static bool IsNumericLiteral(string value)
    {
        // Because the invariant culture is used, 1.5 parses but 1,5 does not. NumberStyles.Float
        // accepts a sign and an exponent, as in -2.5e3. Hex values are accepted by their prefix
        // alone.
        return double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out _)
            || value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("-0x", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBitLiteral(string value)
    {
        // Both b'1010'-style literals and bare strings made of the digits 0 and 1 pass through
        // unquoted.
        if (value.StartsWith("b'", StringComparison.OrdinalIgnoreCase)
            && value.EndsWith('\''))
        {
            return true;
        }

        return value.All(character => character is '0' or '1');
    }

    private static string QuoteStringLiteral(string value)
    {
        // Backslashes are doubled first, so the backslashes added by the later escapes are not
        // doubled again. Single quotes are doubled, so O'Brien becomes 'O''Brien'.
        string escaped = value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\0", "\\0", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal)
            .Replace("'", "''", StringComparison.Ordinal);

        return $"'{escaped}'";
    }

    private static string CreatePositionClause(
        DatabaseColumn column,
        DatabaseTable sourceTable)
    {
        int index = FindColumnIndex(sourceTable, column);

        // FindColumnIndex either returns a valid index or throws, so only index 0 reaches this
        // branch and gives FIRST. At index 2 the clause becomes AFTER, followed by the quoted name
        // of the column at index 1.
        if (index <= 0)
        {
            return "FIRST";
        }

        DatabaseColumn previousColumn = sourceTable.Columns[index - 1];

        return $"AFTER {MySqlIdentifierQuoter.Quote(previousColumn.Name)}";
    }

    private static int FindColumnIndex(
        DatabaseTable table,
        DatabaseColumn column)
    {
        for (int index = 0; index < table.Columns.Count; index++)
        {
            DatabaseColumn candidate = table.Columns[index];

            // A match is accepted by object identity or by exact, case-sensitive name. A column
            // missing from the table throws instead of producing a position.
            if (ReferenceEquals(candidate, column)
                || string.Equals(
                    candidate.Name,
                    column.Name,
                    StringComparison.Ordinal))
            {
                return index;
            }
        }

        throw new InvalidOperationException(
            $"Die Spalte „{column.Name}“ ist nicht " +
            $"in der Tabelle „{table.Name}“ enthalten.");
    }

    /// <summary>
    /// Lists the data types whose numeric defaults are written unquoted; the comparer ignores case,
    /// so INT and int both match.
    /// </summary>
    private static readonly HashSet<string> NumericDataTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "tinyint",
            "smallint",
            "mediumint",
            "int",
            "integer",
            "bigint",
            "decimal",
            "numeric",
            "float",
            "double",
            "real",
            "year"
        };
}
