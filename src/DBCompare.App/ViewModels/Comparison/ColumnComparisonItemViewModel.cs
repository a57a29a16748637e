/*
 * Presents one column's comparison result as display strings: a status text, a multi-line
 * definition for each side, a comma-separated list of what differs, and one row per compared
 * property. The property rows are built eagerly into immutable items that hold already-translated
 * strings, while the other texts are computed on every read. RefreshLocalization therefore
 * rebuilds the rows and raises notifications for everything, so a language switch reaches both
 * kinds. A missing side, meaning a null source or target column, shows as a dash throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using DBCompare.App.Services;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.App.ViewModels.Comparison;

/// <summary>
/// Provides a localized view of one column comparison result.
/// </summary>
public sealed class ColumnComparisonItemViewModel : ObservableObject
{
    /// <summary>
    /// The result is kept for the texts computed on read, which consult the source and target
    /// columns and the difference list on every access.
    /// </summary>
    private readonly ColumnComparisonResult _result;

    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// This list is replaced, never changed in place, because each row stores translated strings
    /// fixed at construction.
    /// </summary>
    private IReadOnlyList<ColumnPropertyComparisonItemViewModel> _propertyComparisons;

    /// <summary>
    /// Initializes a new instance of the <see cref="ColumnComparisonItemViewModel"/> class.
    /// </summary>
    /// <param name="result">The underlying comparison result.</param>
    /// <param name="localizationService">The service used to resolve localized strings.</param>
    public ColumnComparisonItemViewModel(
        ColumnComparisonResult result,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(localizationService);

        _result = result;
        _localizationService = localizationService;

        // Name and Status are copied once, because they come straight from the result and do not
        // depend on language.
        Name = result.Name;
        Status = result.Status;
        // The rows are built here rather than on read, so bindings get the same list instance
        // until a refresh.
        _propertyComparisons = CreatePropertyComparisons();
    }

    /// <summary>
    /// Gets the column name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the comparison status.
    /// </summary>
    public ComparisonStatus Status { get; }

    /// <summary>
    /// Gets the localized comparison status text.
    /// </summary>
    public string StatusText =>
        _localizationService.GetString(
            TableComparisonItemViewModel.GetStatusResourceKey(Status));

    /// <summary>
    /// Gets the normalized source column definition.
    /// </summary>
    public string SourceDefinition =>
        CreateDefinition(_result.SourceColumn);

    /// <summary>
    /// Gets the normalized target column definition.
    /// </summary>
    public string TargetDefinition =>
        CreateDefinition(_result.TargetColumn);

    /// <summary>
    /// Gets the localized list of detected differences.
    /// </summary>
    public string DifferencesText =>
        CreateDifferencesText();

    /// <summary>
    /// Gets localized comparisons for each compared property.
    /// </summary>
    public IReadOnlyList<ColumnPropertyComparisonItemViewModel> PropertyComparisons =>
        _propertyComparisons;

    /// <summary>
    /// Refreshes localized display properties.
    /// </summary>
    public void RefreshLocalization()
    {
        // The rows must be rebuilt before the notifications; otherwise bindings that re-read
        // PropertyComparisons would get rows in the old language.
        _propertyComparisons = CreatePropertyComparisons();

        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SourceDefinition));
        OnPropertyChanged(nameof(TargetDefinition));
        OnPropertyChanged(nameof(DifferencesText));
        OnPropertyChanged(nameof(PropertyComparisons));
    }

    private IReadOnlyList<ColumnPropertyComparisonItemViewModel>
        CreatePropertyComparisons()
    {
        // Either side may be null when the column exists in only one schema; each formatter then
        // returns a dash for that side.
        DatabaseColumn? sourceColumn = _result.SourceColumn;
        DatabaseColumn? targetColumn = _result.TargetColumn;

        // Builds one row per difference kind in a fixed display order. The kind passed to each row
        // decides whether it is flagged, independently of how its values are formatted.
        return
        [
            CreatePropertyComparison(
                ColumnDifferenceKind.Name,
                "Comparison.Property.Name",
                sourceColumn?.Name ?? "—",
                targetColumn?.Name ?? "—"),

            CreatePropertyComparison(
                ColumnDifferenceKind.DataType,
                "Comparison.Property.DataType",
                sourceColumn?.DataType ?? "—",
                targetColumn?.DataType ?? "—"),

            CreatePropertyComparison(
                ColumnDifferenceKind.ColumnType,
                "Comparison.Property.ColumnType",
                sourceColumn?.ColumnType ?? "—",
                targetColumn?.ColumnType ?? "—"),

            CreatePropertyComparison(
                ColumnDifferenceKind.Nullable,
                "Comparison.Property.Nullable",
                FormatBoolean(sourceColumn, sourceColumn?.IsNullable),
                FormatBoolean(targetColumn, targetColumn?.IsNullable)),

            CreatePropertyComparison(
                ColumnDifferenceKind.DefaultValue,
                "Comparison.Property.DefaultValue",
                FormatDefaultValue(sourceColumn),
                FormatDefaultValue(targetColumn)),

            CreatePropertyComparison(
                ColumnDifferenceKind.DefaultValueExpression,
                "Comparison.Property.DefaultValueExpression",
                FormatBoolean(
                    sourceColumn,
                    sourceColumn?.IsDefaultValueExpression),
                FormatBoolean(
                    targetColumn,
                    targetColumn?.IsDefaultValueExpression)),

            CreatePropertyComparison(
                ColumnDifferenceKind.AutoIncrement,
                "Comparison.Property.AutoIncrement",
                FormatBoolean(sourceColumn, sourceColumn?.IsAutoIncrement),
                FormatBoolean(targetColumn, targetColumn?.IsAutoIncrement)),

            CreatePropertyComparison(
                ColumnDifferenceKind.OrdinalPosition,
                "Comparison.Property.Position",
                FormatPosition(sourceColumn),
                FormatPosition(targetColumn)),

            CreatePropertyComparison(
                ColumnDifferenceKind.CharacterSet,
                "Comparison.Property.CharacterSet",
                FormatOptionalValue(sourceColumn, sourceColumn?.CharacterSetName),
                FormatOptionalValue(targetColumn, targetColumn?.CharacterSetName)),

            CreatePropertyComparison(
                ColumnDifferenceKind.Collation,
                "Comparison.Property.Collation",
                FormatOptionalValue(sourceColumn, sourceColumn?.CollationName),
                FormatOptionalValue(targetColumn, targetColumn?.CollationName)),

            CreatePropertyComparison(
                ColumnDifferenceKind.OnUpdateExpression,
                "Comparison.Property.OnUpdate",
                FormatOptionalValue(sourceColumn, sourceColumn?.OnUpdateExpression),
                FormatOptionalValue(targetColumn, targetColumn?.OnUpdateExpression))
        ];
    }

    private ColumnPropertyComparisonItemViewModel CreatePropertyComparison(
        ColumnDifferenceKind differenceKind,
        string propertyResourceKey,
        string sourceValue,
        string targetValue)
    {
        // A column present on only one side marks every row as different, even rows whose values
        // would otherwise match. For other statuses, only kinds listed in Differences are flagged.
        // Example: status Different with Differences [Nullable] flags only the Nullable row, and
        // the other ten rows read Identical.
        bool isDifferent =
            _result.Status is ComparisonStatus.SourceOnly or ComparisonStatus.TargetOnly ||
            _result.Differences.Contains(differenceKind);

        // The row constructor rejects a blank property name or status text, so both lookups here
        // must yield non-blank strings.
        return new ColumnPropertyComparisonItemViewModel(
            _localizationService.GetString(propertyResourceKey),
            sourceValue,
            targetValue,
            isDifferent,
            _localizationService.GetString(
                isDifferent
                    ? "Comparison.PropertyStatus.Different"
                    : "Comparison.PropertyStatus.Identical"));
    }

    private string FormatBoolean(
        DatabaseColumn? column,
        bool? value)
    {
        // Checking the column as well as the value keeps an absent side shown as a dash rather
        // than as No; the ?. access already makes the value null in that case.
        if (column is null || value is null)
        {
            return "—";
        }

        return _localizationService.GetString(
            value.Value
                ? "Comparison.Value.Yes"
                : "Comparison.Value.No");
    }

    private string FormatDefaultValue(
        DatabaseColumn? column)
    {
        if (column is null)
        {
            return "—";
        }

        // Three cases are kept apart. No column gives a dash, no default gives a translated
        // no-default text, and an empty-string default is shown as two quote marks so it is not
        // mistaken for a blank cell.
        if (column.DefaultValue is null)
        {
            return _localizationService.GetString("Comparison.Value.NoDefaultValue");
        }

        return column.DefaultValue.Length == 0
            ? "\"\""
            : column.DefaultValue;
    }

    private static string FormatPosition(
        DatabaseColumn? column)
    {
        // Invariant culture formats the position the same way in every UI language; an absent
        // column falls through to the dash.
        return column?.OrdinalPosition.ToString(CultureInfo.InvariantCulture)
               ?? "—";
    }

    private string FormatOptionalValue(
        DatabaseColumn? column,
        string? value)
    {
        if (column is null)
        {
            return "—";
        }

        // Blank and whitespace-only values both count as not set, so a column with an empty
        // collation name reads the same as one with none.
        return string.IsNullOrWhiteSpace(value)
            ? _localizationService.GetString("Comparison.Value.NotSet")
            : value;
    }

    private string CreateDefinition(DatabaseColumn? column)
    {
        if (column is null)
        {
            return "—";
        }

        // Column type and nullability always open the definition and the position always ends it.
        // The lines in between are added only when their property is set, in this fixed order.
        List<string> lines =
        [
            column.ColumnType,
            column.IsNullable
                ? "NULL"
                : "NOT NULL"
        ];

        // Example: ColumnType varchar(50), not nullable, an empty DefaultValue, no other options
        // and position 3 give the lines varchar(50), NOT NULL, the default line showing two quote
        // marks, and the position line for 3.
        if (column.DefaultValue is not null)
        {
            string defaultValue = column.DefaultValue.Length == 0
                ? "\"\""
                : column.DefaultValue;

            lines.Add(
                _localizationService.Format(
                    "Comparison.Column.Definition.DefaultFormat",
                    defaultValue));
        }

        if (column.IsDefaultValueExpression)
        {
            lines.Add(
                _localizationService.GetString(
                    "Comparison.Column.Definition.DefaultExpression"));
        }

        if (column.IsAutoIncrement)
        {
            lines.Add("AUTO_INCREMENT");
        }

        if (!string.IsNullOrWhiteSpace(column.OnUpdateExpression))
        {
            // The expression is appended as stored; only null or whitespace expressions are left
            // out.
            lines.Add("ON UPDATE " + column.OnUpdateExpression);
        }

        if (!string.IsNullOrWhiteSpace(column.CharacterSetName))
        {
            lines.Add(
                _localizationService.Format(
                    "Comparison.Column.Definition.CharacterSetFormat",
                    column.CharacterSetName));
        }

        if (!string.IsNullOrWhiteSpace(column.CollationName))
        {
            lines.Add(
                _localizationService.Format(
                    "Comparison.Column.Definition.CollationFormat",
                    column.CollationName));
        }

        lines.Add(
            _localizationService.Format(
                "Comparison.Column.Definition.PositionFormat",
                column.OrdinalPosition));

        // Joining with the platform newline makes the definition render as a multi-line block.
        return string.Join(Environment.NewLine, lines);
    }

    private string CreateDifferencesText()
    {
        // Only Different lists individual kinds. The single-sided statuses get a fixed sentence,
        // and any other status yields an empty string.
        return _result.Status switch
        {
            ComparisonStatus.Identical =>
                _localizationService.GetString("Comparison.Column.Differences.None"),

            ComparisonStatus.SourceOnly =>
                _localizationService.GetString(
                    "Comparison.Column.Differences.MissingInTarget"),

            ComparisonStatus.TargetOnly =>
                _localizationService.GetString(
                    "Comparison.Column.Differences.OnlyInTarget"),

            ComparisonStatus.Different =>
                string.Join(
                    ", ",
                    _result.Differences.Select(
                        GetDifferenceDisplayName)),

            _ => string.Empty
        };
    }

    private string GetDifferenceDisplayName(
        ColumnDifferenceKind difference)
    {
        // Most kinds reuse the row label keys, but Nullable and DefaultValueExpression use
        // separate difference keys, so their wording in this list can differ from the row labels.
        string resourceKey = difference switch
        {
            ColumnDifferenceKind.Name =>
                "Comparison.Property.Name",

            ColumnDifferenceKind.DataType =>
                "Comparison.Property.DataType",

            ColumnDifferenceKind.ColumnType =>
                "Comparison.Property.ColumnType",

            ColumnDifferenceKind.Nullable =>
                "Comparison.Difference.Nullable",

            ColumnDifferenceKind.DefaultValue =>
                "Comparison.Property.DefaultValue",

            ColumnDifferenceKind.AutoIncrement =>
                "Comparison.Property.AutoIncrement",

            ColumnDifferenceKind.OrdinalPosition =>
                "Comparison.Property.Position",

            ColumnDifferenceKind.CharacterSet =>
                "Comparison.Property.CharacterSet",

            ColumnDifferenceKind.Collation =>
                "Comparison.Property.Collation",

            ColumnDifferenceKind.DefaultValueExpression =>
                "Comparison.Difference.DefaultValueExpression",

            ColumnDifferenceKind.OnUpdateExpression =>
                "Comparison.Property.OnUpdate",

            _ => string.Empty
        };

        // A kind with no mapped key falls back to its enum name, so an unmapped kind still appears
        // in the joined list, untranslated.
        return string.IsNullOrEmpty(resourceKey)
            ? difference.ToString()
            : _localizationService.GetString(resourceKey);
    }
}

/// <summary>
/// Represents a localized comparison for one column property.
/// </summary>
public sealed class ColumnPropertyComparisonItemViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ColumnPropertyComparisonItemViewModel"/> class.
    /// </summary>
    public ColumnPropertyComparisonItemViewModel(
        string propertyName,
        string sourceValue,
        string targetValue,
        bool isDifferent,
        string statusText)
    {
        // Source and target values may be empty but not null; the property name and status text
        // must contain visible characters.
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);
        ArgumentNullException.ThrowIfNull(sourceValue);
        ArgumentNullException.ThrowIfNull(targetValue);
        ArgumentException.ThrowIfNullOrWhiteSpace(statusText);

        PropertyName = propertyName;
        SourceValue = sourceValue;
        TargetValue = targetValue;
        IsDifferent = isDifferent;
        StatusText = statusText;
    }

    /// <summary>
    /// Gets the property name.
    /// </summary>
    public string PropertyName { get; }

    /// <summary>
    /// Gets the formatted source-system value.
    /// </summary>
    public string SourceValue { get; }

    /// <summary>
    /// Gets the formatted target-system value.
    /// </summary>
    public string TargetValue { get; }

    /// <summary>
    /// Gets a value indicating whether values differ.
    /// </summary>
    public bool IsDifferent { get; }

    /// <summary>
    /// Gets the localized comparison status.
    /// </summary>
    public string StatusText { get; }
}
