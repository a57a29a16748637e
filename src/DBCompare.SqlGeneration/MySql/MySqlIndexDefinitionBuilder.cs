/*
 * Renders an index as a MySQL index clause made of a header naming the kind and type, the
 * parenthesised key parts, and a visibility suffix. TryBuild runs TryCreateHeader and then
 * TryBuildKeyPart for each column in order. It stops at the first failure, leaving definition null
 * and the German reason in issue. Primary keys get no name and no visibility suffix; other indexes
 * are named, quoted and marked VISIBLE or INVISIBLE.
 */
using System.Linq;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.SqlGeneration.MySql;

/// <summary>
/// Erstellt MySQL-Indexdefinitionen aus importierten Indexmetadaten.
/// </summary>
internal sealed class MySqlIndexDefinitionBuilder
{
    /// <summary>
    /// Versucht, die Indexdefinition zu erzeugen.
    /// </summary>
    /// <param name="index">Die Quellmetadaten des Index.</param>
    /// <param name="definition">
    /// Enthält die erzeugte Indexdefinition bei Erfolg.
    /// </param>
    /// <param name="issue">
    /// Enthält die Ursache des Konflikts, falls keine Definition erzeugt werden
    /// kann.
    /// </param>
    /// <returns>
    /// <see langword="true"/>, wenn die Definition erzeugt wurde.
    /// </returns>
    public bool TryBuild(
        DatabaseIndex index,
        out string? definition,
        out string? issue)
    {
        ArgumentNullException.ThrowIfNull(index);

        definition = null;
        issue = null;

        if (!TryCreateHeader(index, out string header, out issue))
        {
            return false;
        }

        List<string> keyParts = [];

        foreach (DatabaseIndexColumn column in index.Columns)
        {
            if (!TryBuildKeyPart(column, out string keyPart, out issue))
            {
                return false;
            }

            keyParts.Add(keyPart);
        }

        string visibilityClause = CreateVisibilityClause(index);

        // An index ix_name on last and on the first ten characters of first, descending, gives
        // INDEX `ix_name` USING BTREE (`last`, `first`(10) DESC) INVISIBLE when the index is
        // hidden.
        definition =
            $"{header} ({string.Join(", ", keyParts)})" +
            $"{visibilityClause}";

        return true;
    }

    private static bool TryCreateHeader(
        DatabaseIndex index,
        out string header,
        out string? issue)
    {
        header = null!;
        issue = null;

        // The type is trimmed and upper-cased so that " btree" matches BTREE, while the messages
        // keep the raw value.
        string indexType = index.IndexType.Trim().ToUpperInvariant();

        // A primary key accepts only BTREE or HASH and is never named.
        if (index.IsPrimary)
        {
            if (indexType is not ("BTREE" or "HASH"))
            {
                issue =
                    $"Der Primärschlüssel verwendet den " +
                    $"nicht unterstützten Indextyp " +
                    $"„{index.IndexType}“.";
                return false;
            }

            header = $"PRIMARY KEY USING {indexType}";
            return true;
        }

        string quotedName = MySqlIdentifierQuoter.Quote(index.Name);

        switch (indexType)
        {
            // A unique BTREE index named ux_email gives UNIQUE INDEX `ux_email` USING BTREE.
            case "BTREE":
            case "HASH":
                header = index.IsUnique
                    ? $"UNIQUE INDEX {quotedName} " +
                      $"USING {indexType}"
                    : $"INDEX {quotedName} " +
                      $"USING {indexType}";
                return true;

            // FULLTEXT and SPATIAL headers carry no USING clause, and either one marked unique is
            // rejected.
            case "FULLTEXT":
                if (index.IsUnique)
                {
                    issue =
                        "Ein FULLTEXT-Index kann nicht als " +
                        "UNIQUE erzeugt werden.";
                    return false;
                }

                header = $"FULLTEXT INDEX {quotedName}";
                return true;

            case "SPATIAL":
            // RTREE is written as a SPATIAL index.
            case "RTREE":
                if (index.IsUnique)
                {
                    issue =
                        "Ein SPATIAL-Index kann nicht als " +
                        "UNIQUE erzeugt werden.";
                    return false;
                }

                header = $"SPATIAL INDEX {quotedName}";
                return true;

            // Any other type, including an empty one after trimming, is reported instead of
            // guessed.
            default:
                issue =
                    $"Der Indextyp „{index.IndexType}“ wird " +
                    "noch nicht unterstützt.";
                return false;
        }
    }

    private static bool TryBuildKeyPart(
        DatabaseIndexColumn column,
        out string keyPart,
        out string? issue)
    {
        keyPart = null!;
        issue = null;

        string expression;

        // A named column is quoted and gets its prefix length appended, so title with prefix 20
        // becomes `title`(20).
        if (column.ColumnName is not null)
        {
            expression = MySqlIdentifierQuoter.Quote(column.ColumnName);

            if (column.PrefixLength is not null)
            {
                expression += $"({column.PrefixLength})";
            }
        }
        else
        {
            if (column.PrefixLength is not null)
            {
                issue =
                    "Eine Präfixlänge für einen " +
                    "funktionalen Indexbestandteil wird " +
                    "nicht unterstützt.";
                return false;
            }

            // A part with neither a column name nor an expression throws instead of reporting an
            // issue.
            expression = ParenthesizeExpression(
                column.Expression
                ?? throw new InvalidOperationException(
                    "Der Indexausdruck fehlt."));
        }

        // Any other sort direction adds no keyword.
        expression += column.SortDirection switch
        {
            DatabaseIndexSortDirection.Ascending => " ASC",
            DatabaseIndexSortDirection.Descending => " DESC",
            _ => string.Empty
        };

        keyPart = expression;
        return true;
    }

    private static string ParenthesizeExpression(string expression)
    {
        string trimmed = expression.Trim();

        // lower(email) becomes (lower(email)) and (a) * (b) becomes ((a) * (b)), while text whose
        // first parenthesis closes at its end is left unchanged.
        if (IsEnclosedInParentheses(trimmed))
        {
            return trimmed;
        }

        return $"({trimmed})";
    }

    /// <summary>
    /// Prüft, ob die öffnende Klammer am Anfang erst am Ende des Texts geschlossen wird: ja für
    /// (a * b), nein für (a) * (b).
    /// </summary>
    internal static bool IsEnclosedInParentheses(string text)
    {
        if (!text.StartsWith('(') || !text.EndsWith(')'))
        {
            return false;
        }

        int depth = 0;

        for (int i = 0; i < text.Length - 1; i++)
        {
            depth += text[i] switch { '(' => 1, ')' => -1, _ => 0 };

            if (depth == 0)
            {
                return false;
            }
        }

        return true;
    }

    private static string CreateVisibilityClause(DatabaseIndex index)
    {
        // A primary key gets no suffix; every other index ends with " VISIBLE" or " INVISIBLE".
        if (index.IsPrimary)
        {
            return string.Empty;
        }

        return index.IsVisible
            ? " VISIBLE"
            : " INVISIBLE";
    }
}
