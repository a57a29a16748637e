/*
 * Judges how risky it is to turn an existing MySQL column (the target) into the desired definition
 * (the source), or to add a new column. Each concern becomes a readable reason, and the risk is
 * ReviewRequired when at least one reason exists, otherwise NonDestructive. Assess checks the
 * flagged difference kinds one after another and sends type changes to AssessTypeChange. That
 * method tries
 * specialised checks in a fixed order and stops at the first one that recognises the type pair.
 * Lengths, precisions and bit counts are parsed from the text in parentheses of ColumnType, and
 * the static lookup tables below only ever read.
 */
using System.Numerics;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Providers.MySql.Comparison;

/// <summary>
/// Bewertet Änderungen vorhandener MySQL-Spalten anhand von deren Datentypen und Wertebereichen.
/// </summary>
public sealed class MySqlColumnChangeRiskAssessor : IColumnChangeRiskAssessor
{
    /// <summary>
    /// Storage bit widths that CreateIntegerRange turns into value ranges. A type missing here,
    /// such as bit or decimal, makes TryAssessIntegerChange decline the pair.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> IntegerBitWidths =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["tinyint"] = 8,
            ["smallint"] = 16,
            ["mediumint"] = 24,
            ["int"] = 32,
            ["bigint"] = 64
        };

    /// <summary>
    /// Only the relative order of these ranks matters. A source rank below the target rank means
    /// the text column shrinks.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> TextTypeRanks =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["tinytext"] = 1,
            ["text"] = 2,
            ["mediumtext"] = 3,
            ["longtext"] = 4
        };

    /// <summary>
    /// Ranked separately from the text types and never compared with them, so a change from text to
    /// blob falls through to the generic type message.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> BlobTypeRanks =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["tinyblob"] = 1,
            ["blob"] = 2,
            ["mediumblob"] = 3,
            ["longblob"] = 4
        };

    /// <inheritdoc />
    public ColumnChangeRiskAssessment Assess(ColumnComparisonResult comparisonResult)
    {
        ArgumentNullException.ThrowIfNull(comparisonResult);

        // Only a result marked Different carries a difference set worth judging; any other status
        // is rejected as an argument error.
        if (comparisonResult.Status != ComparisonStatus.Different)
        {
            throw new ArgumentException(
                "Es können nur unterschiedliche Spalten bewertet werden.",
                nameof(comparisonResult));
        }

        // The source is the desired definition and the target is the existing column, so every
        // message below reads "from target to source". A missing side throws
        // InvalidOperationException instead of an argument error.
        var source = comparisonResult.SourceColumn
                     ?? throw new InvalidOperationException("Die gewünschte Quellspalte fehlt.");
        var target = comparisonResult.TargetColumn
                     ?? throw new InvalidOperationException("Die bestehende Zielspalte fehlt.");

        var reasons = new List<string>();

        // DataType and ColumnType differences share one type check, so a type change is reported
        // once even when both kinds are flagged.
        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.DataType) ||
            comparisonResult.Differences.Contains(ColumnDifferenceKind.ColumnType))
        {
            AssessTypeChange(source, target, reasons);
        }

        // Only tightening from NULL to NOT NULL warns. Relaxing NOT NULL to NULL adds no reason.
        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.Nullable) &&
            target.IsNullable && !source.IsNullable)
        {
            reasons.Add(
                "Die Spalte wechselt von NULL auf NOT NULL. Vorhandene NULL-Werte können die Änderung verhindern.");
        }

        // From here on, each flagged difference adds a fixed message whatever its direction or new
        // value.
        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.DefaultValue))
        {
            reasons.Add(
                "Der Standardwert der Spalte wird geändert. Dies verändert das Verhalten zukünftiger INSERT-Anweisungen.");
        }

        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.DefaultValueExpression))
        {
            reasons.Add("Die Behandlung des Standardwerts als Literal oder SQL-Ausdruck wird geändert.");
        }

        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.AutoIncrement))
        {
            reasons.Add("Die AUTO_INCREMENT-Eigenschaft wird geändert.");
        }

        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.CharacterSet))
        {
            reasons.Add(
                "Der Zeichensatz der Spalte wird geändert. Dabei kann eine Zeichenkonvertierung stattfinden.");
        }

        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.Collation))
        {
            reasons.Add(
                "Die Collation der Spalte wird geändert. Sortierung und Eindeutigkeitsvergleiche können sich ändern.");
        }

        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.OnUpdateExpression))
        {
            reasons.Add("Der automatische ON-UPDATE-Ausdruck der Spalte wird geändert.");
        }

        if (comparisonResult.Differences.Contains(ColumnDifferenceKind.Name))
        {
            reasons.Add("Die Schreibweise des Spaltennamens wird geändert.");
        }

        // A difference kind not handled above adds no reason and so cannot by itself raise the
        // risk above NonDestructive.
        return new ColumnChangeRiskAssessment(
            reasons.Count == 0 ? SchemaChangeRisk.NonDestructive : SchemaChangeRisk.ReviewRequired,
            reasons);
    }

    /// <inheritdoc />
    public ColumnChangeRiskAssessment AssessAddition(DatabaseColumn sourceColumn)
    {
        ArgumentNullException.ThrowIfNull(sourceColumn);

        var reasons = new List<string>();

        // Only the new column's own flags are considered. The table it joins and its row count are
        // not known here.
        if (sourceColumn.IsAutoIncrement)
        {
            reasons.Add(
                "Die neue Spalte verwendet AUTO_INCREMENT. Sie benötigt einen passenden Index und die " +
                "Initialisierung bestehender Zeilen muss geprüft werden.");
        }

        if (!sourceColumn.IsNullable)
        {
            // A literal default or a default expression both count as a default. The NOT NULL
            // addition still warns, because existing rows get filled with that default.
            if (sourceColumn.DefaultValue is not null || sourceColumn.IsDefaultValueExpression)
            {
                reasons.Add(
                    "Die neue Spalte erlaubt keine NULL-Werte. Bestehende Zeilen werden bei der " +
                    "Änderung mit dem Standardwert befüllt.");
            }
            else
            {
                reasons.Add(
                    "Die neue Spalte erlaubt keine NULL-Werte und besitzt keinen expliziten Standardwert. " +
                    "Bei einer bereits befüllten Tabelle kann die Änderung fehlschlagen oder von SQL-Modus " +
                    "und MySQL-Verhalten abhängig sein.");
            }
        }

        return new ColumnChangeRiskAssessment(
            reasons.Count == 0 ? SchemaChangeRisk.NonDestructive : SchemaChangeRisk.ReviewRequired,
            reasons);
    }

    /// <summary>
    /// The order matters. A check that recognises the pair returns true even when it adds no
    /// reason, so a widening such as int to bigint produces no message and skips the generic
    /// fallback.
    /// </summary>
    private static void AssessTypeChange(
        DatabaseColumn source,
        DatabaseColumn target,
        ICollection<string> reasons)
    {
        // Synonyms such as integer or numeric are mapped to int and decimal, so that table lookups
        // and equality treat them as one type.
        var sourceType = NormalizeDataType(source.DataType);
        var targetType = NormalizeDataType(target.DataType);

        if (TryAssessIntegerChange(source, target, sourceType, targetType, reasons))
        {
            return;
        }

        if (TryAssessLengthChange(source, target, sourceType, targetType, reasons))
        {
            return;
        }

        if (TryAssessDecimalChange(source, target, sourceType, targetType, reasons))
        {
            return;
        }

        if (TryAssessTemporalPrecisionChange(source, target, sourceType, targetType, reasons))
        {
            return;
        }

        if (TryAssessBitChange(source, target, sourceType, targetType, reasons))
        {
            return;
        }

        if (TryAssessLargeObjectChange(sourceType, targetType, reasons))
        {
            return;
        }

        // Same base type but a different full definition, for example changed enum members, gives
        // the field-definition message. Different base types give the data-type message.
        if (string.Equals(sourceType, targetType, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add(
                "Die Felddefinition wird von " +
                $"„{target.ColumnType}“ auf " +
                $"„{source.ColumnType}“ geändert.");
        }
        else
        {
            reasons.Add(
                "Der Datentyp wird von " +
                $"„{target.ColumnType}“ auf " +
                $"„{source.ColumnType}“ geändert.");
        }
    }

    private static bool TryAssessIntegerChange(
        DatabaseColumn source,
        DatabaseColumn target,
        string sourceType,
        string targetType,
        ICollection<string> reasons)
    {
        // Both types must be integers. A mix such as int and decimal is left to the later checks.
        if (!IntegerBitWidths.TryGetValue(sourceType, out var sourceBitWidth) ||
            !IntegerBitWidths.TryGetValue(targetType, out var targetBitWidth))
        {
            return false;
        }

        // Signedness is read from the full ColumnType text, because DataType holds only the base
        // name.
        var sourceRange = CreateIntegerRange(sourceBitWidth, IsUnsigned(source.ColumnType));
        var targetRange = CreateIntegerRange(targetBitWidth, IsUnsigned(target.ColumnType));

        // Warns when the new range misses part of the old one. For example, target tinyint has the
        // range −128..127 and source tinyint unsigned has 0..255; the source minimum 0 is above
        // −128, so a reason is added.
        if (sourceRange.Minimum > targetRange.Minimum || sourceRange.Maximum < targetRange.Maximum)
        {
            reasons.Add(
                "Der neue Ganzzahlbereich von " +
                $"„{source.ColumnType}“ kann nicht " +
                $"alle Werte von „{target.ColumnType}“ aufnehmen.");
        }

        return true;
    }

    private static bool TryAssessLengthChange(
        DatabaseColumn source,
        DatabaseColumn target,
        string sourceType,
        string targetType,
        ICollection<string> reasons)
    {
        // Only a length change within the same string or binary type is judged here. A change from
        // char to varchar falls through to the generic message.
        if (!string.Equals(sourceType, targetType, StringComparison.OrdinalIgnoreCase) ||
            sourceType is not ("char" or "varchar" or "binary" or "varbinary"))
        {
            return false;
        }

        // When either length cannot be read, the pair is still claimed with a cautious message, so
        // the generic type message is not added as well.
        if (!TryGetFirstTypeParameter(source.ColumnType, out var sourceLength) ||
            !TryGetFirstTypeParameter(target.ColumnType, out var targetLength))
        {
            reasons.Add("Die neue Feldlänge konnte nicht zuverlässig bewertet werden.");
            return true;
        }

        // For example, target varchar(255) and source varchar(100) report a shrink from 255 to
        // 100. Growing adds nothing.
        if (sourceLength < targetLength)
        {
            reasons.Add(
                $"Die maximale Länge wird von {targetLength} auf {sourceLength} verkleinert.");
        }

        return true;
    }

    private static bool TryAssessDecimalChange(
        DatabaseColumn source,
        DatabaseColumn target,
        string sourceType,
        string targetType,
        ICollection<string> reasons)
    {
        if (!string.Equals(sourceType, "decimal", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(targetType, "decimal", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A declaration with an unreadable or invalid precision and scale is still claimed, with
        // its own message.
        if (!TryGetPrecisionAndScale(source.ColumnType, out var sourcePrecision, out var sourceScale) ||
            !TryGetPrecisionAndScale(target.ColumnType, out var targetPrecision, out var targetScale))
        {
            reasons.Add("Präzision und Nachkommastellen des DECIMAL-Typs konnten nicht bewertet werden.");
            return true;
        }

        // Integer digits are precision minus scale. For example, target decimal(10,2) has 8;
        // source decimal(12,4) also has 8 and its scale 4 is not below 2, so no reason. Source
        // decimal(10,4) has only 6 integer digits and warns, although the precision is equal.
        var sourceIntegerDigits = sourcePrecision - sourceScale;
        var targetIntegerDigits = targetPrecision - targetScale;

        // Either fewer fractional digits or fewer integer digits is enough to warn.
        if (sourceScale < targetScale || sourceIntegerDigits < targetIntegerDigits)
        {
            reasons.Add(
                "DECIMAL wird von " +
                $"({targetPrecision},{targetScale}) auf " +
                $"({sourcePrecision},{sourceScale}) geändert. " +
                "Ganzzahl- oder Nachkommastellen können verloren gehen.");
        }

        return true;
    }

    private static bool TryAssessTemporalPrecisionChange(
        DatabaseColumn source,
        DatabaseColumn target,
        string sourceType,
        string targetType,
        ICollection<string> reasons)
    {
        // Only the same temporal type is compared. A change such as datetime to timestamp falls
        // through to the generic message.
        if (!string.Equals(sourceType, targetType, StringComparison.OrdinalIgnoreCase) ||
            sourceType is not ("time" or "datetime" or "timestamp"))
        {
            return false;
        }

        // Without parentheses the fraction counts as 0, so datetime(6) to datetime reports a
        // reduction from 6 to 0 digits.
        var sourceFraction = GetOptionalFirstTypeParameter(source.ColumnType);
        var targetFraction = GetOptionalFirstTypeParameter(target.ColumnType);

        if (sourceFraction < targetFraction)
        {
            reasons.Add(
                "Die Genauigkeit der Sekundenbruchteile " +
                $"wird von {targetFraction} auf {sourceFraction} Stellen reduziert.");
        }

        return true;
    }

    private static bool TryAssessBitChange(
        DatabaseColumn source,
        DatabaseColumn target,
        string sourceType,
        string targetType,
        ICollection<string> reasons)
    {
        if (!string.Equals(sourceType, "bit", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(targetType, "bit", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A bit column without a length counts as 1 bit, so bit to bit(8) is treated as growing
        // from 1 to 8.
        var sourceBitLength = GetOptionalFirstTypeParameter(source.ColumnType, defaultValue: 1);
        var targetBitLength = GetOptionalFirstTypeParameter(target.ColumnType, defaultValue: 1);

        if (sourceBitLength < targetBitLength)
        {
            reasons.Add(
                $"Die BIT-Länge wird von {targetBitLength} auf {sourceBitLength} reduziert.");
        }

        return true;
    }

    /// <summary>
    /// Compares ranks only within the text family or within the blob family. A mixed pair returns
    /// false.
    /// </summary>
    private static bool TryAssessLargeObjectChange(
        string sourceType,
        string targetType,
        ICollection<string> reasons)
    {
        if (TextTypeRanks.TryGetValue(sourceType, out var sourceTextRank) &&
            TextTypeRanks.TryGetValue(targetType, out var targetTextRank))
        {
            if (sourceTextRank < targetTextRank)
            {
                reasons.Add(
                    "Der Texttyp wird von " +
                    $"„{targetType}“ auf " +
                    $"„{sourceType}“ verkleinert.");
            }

            return true;
        }

        if (BlobTypeRanks.TryGetValue(sourceType, out var sourceBlobRank) &&
            BlobTypeRanks.TryGetValue(targetType, out var targetBlobRank))
        {
            if (sourceBlobRank < targetBlobRank)
            {
                reasons.Add(
                    "Der Binärtyp wird von " +
                    $"„{targetType}“ auf " +
                    $"„{sourceType}“ verkleinert.");
            }

            return true;
        }

        return false;
    }

    private static string NormalizeDataType(string dataType)
    {
        // Any other name passes through trimmed and lowercased.
        return dataType.Trim().ToLowerInvariant() switch
        {
            "integer" => "int",
            "numeric" => "decimal",
            "dec" => "decimal",
            "fixed" => "decimal",
            var value => value
        };
    }

    /// <summary>
    /// A plain substring test on the full type text, for example "int(10) unsigned".
    /// </summary>
    private static bool IsUnsigned(string columnType)
    {
        return columnType.Contains("unsigned", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// BigInteger keeps the 64-bit unsigned maximum of 2^64−1 from overflowing. For a width of 8,
    /// the signed range is −128..127 and the unsigned range is 0..255.
    /// </summary>
    private static IntegerRange CreateIntegerRange(int bitWidth, bool isUnsigned)
    {
        if (isUnsigned)
        {
            return new IntegerRange(
                BigInteger.Zero,
                (BigInteger.One << bitWidth) - BigInteger.One);
        }

        var signedLimit = (BigInteger.One << (bitWidth - 1)) - BigInteger.One;

        return new IntegerRange(-(BigInteger.One << (bitWidth - 1)), signedLimit);
    }

    private static bool TryGetPrecisionAndScale(
        string columnType,
        out int precision,
        out int scale)
    {
        var parameters = GetTypeParameters(columnType);

        // With no parameters, the precision and scale are taken as 10 and 0.
        if (parameters.Length == 0)
        {
            precision = 10;
            scale = 0;
            return true;
        }

        // One parameter is the precision, with a scale of 0; this branch returns true without a
        // range check.
        if (parameters.Length == 1)
        {
            precision = parameters[0];
            scale = 0;
            return true;
        }

        // With two or more parameters only the first two are used. The result is valid only if the
        // precision is at least 1 and the scale lies between 0 and the precision.
        precision = parameters[0];
        scale = parameters[1];

        return precision >= 1 && scale >= 0 && scale <= precision;
    }

    /// <summary>
    /// Returns false only when no parameters could be parsed. A present value of 0 is returned as
    /// true.
    /// </summary>
    private static bool TryGetFirstTypeParameter(string columnType, out int value)
    {
        var parameters = GetTypeParameters(columnType);

        if (parameters.Length == 0)
        {
            value = 0;
            return false;
        }

        value = parameters[0];
        return true;
    }

    private static int GetOptionalFirstTypeParameter(string columnType, int defaultValue = 0)
    {
        return TryGetFirstTypeParameter(columnType, out var value)
            ? value
            : defaultValue;
    }

    private static int[] GetTypeParameters(string columnType)
    {
        // Reads the first "(" and the first ")" after it, for example "decimal(10,2) unsigned"
        // gives [10, 2].
        var openingBracketIndex = columnType.IndexOf('(');

        if (openingBracketIndex < 0)
        {
            return Array.Empty<int>();
        }

        var closingBracketIndex = columnType.IndexOf(')', openingBracketIndex + 1);

        if (closingBracketIndex < 0)
        {
            return Array.Empty<int>();
        }

        var parameterText = columnType[(openingBracketIndex + 1)..closingBracketIndex];

        var parameters = new List<int>();

        // A single piece that is not an integer, as in "enum('x','y')", empties the whole result,
        // and callers then treat the type as having no parameters.
        foreach (var parameter in parameterText.Split(','))
        {
            if (!int.TryParse(parameter.Trim(), out var value))
            {
                return Array.Empty<int>();
            }

            parameters.Add(value);
        }

        return parameters.ToArray();
    }

    /// <summary>
    /// Inclusive lower and upper bounds of an integer type's values.
    /// </summary>
    private readonly record struct IntegerRange(BigInteger Minimum, BigInteger Maximum);
}
