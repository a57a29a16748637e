/*
 * Wraps one table's comparison result for display. Names, status and counts are copied once in the
 * constructor, and child view models are built for columns, indexes and foreign keys. StatusText
 * and DifferenceSummary are computed on each read, while the table property rows hold already
 * resolved strings. RefreshLocalization must therefore run after a language change: it rebuilds
 * those rows, raises change notifications and passes the refresh down to every child. The property
 * rows compare engine, default character set and default collation between the source and target
 * tables, either of which may be absent.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using DBCompare.App.Services;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.App.ViewModels.Comparison;

public sealed class TableComparisonItemViewModel : ObservableObject
{
    private readonly ILocalizationService _localizationService;
    private readonly TableComparisonResult _result;

    public TableComparisonItemViewModel(
        TableComparisonResult result,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(localizationService);

        _result = result;
        _localizationService = localizationService;
        Name = result.Name;
        Status = result.Status;
        DifferentColumnCount = result.DifferentColumnCount;
        // A table missing on one side counts zero columns for that side rather than failing, so a
        // source-only table with 12 columns shows "12 / 0".
        SourceColumnCount = result.SourceTable?.Columns.Count ?? 0;
        TargetColumnCount = result.TargetTable?.Columns.Count ?? 0;
        Columns = result.Columns
            .Select(column => new ColumnComparisonItemViewModel(column, localizationService))
            .ToArray();
        Indexes = result.Indexes
            .Select(index => new IndexComparisonItemViewModel(index, localizationService))
            .ToArray();
        ForeignKeys = result.ForeignKeys
            .Select(foreignKey => new ForeignKeyComparisonItemViewModel(foreignKey, localizationService))
            .ToArray();
        // Runs after _result and _localizationService are assigned, because the builder reads
        // both.
        TablePropertyComparisons = CreateTablePropertyComparisons();
        DifferentIndexCount = result.DifferentIndexCount;
        DifferentTablePropertyCount = result.DifferentTablePropertyCount;
        DifferentForeignKeyCount = result.DifferentForeignKeyCount;
    }

    public string Name { get; }
    public ComparisonStatus Status { get; }
    public string StatusText => _localizationService.GetString(GetStatusResourceKey(Status));
    public int SourceColumnCount { get; }
    public int TargetColumnCount { get; }
    public int DifferentColumnCount { get; }
    public IReadOnlyList<ColumnComparisonItemViewModel> Columns { get; }
    public IReadOnlyList<IndexComparisonItemViewModel> Indexes { get; }
    public IReadOnlyList<ForeignKeyComparisonItemViewModel> ForeignKeys { get; }
    /// <summary>
    /// The setter is private because the rows hold resolved strings, so a language change replaces
    /// the whole list instead of updating it.
    /// </summary>
    public IReadOnlyList<ColumnPropertyComparisonItemViewModel> TablePropertyComparisons { get; private set; }
    public int IndexComparisonCount => Indexes.Count;
    public int ForeignKeyComparisonCount => ForeignKeys.Count;
    public int TablePropertyComparisonCount => TablePropertyComparisons.Count;
    public string ColumnCountText => $"{SourceColumnCount} / {TargetColumnCount}";

    /// <summary>
    /// Source-only and target-only tables report the existing side's full column count instead of
    /// DifferentColumnCount. Every other status, including unrecognised values, falls to the
    /// four-count difference format.
    /// </summary>
    public string DifferenceSummary =>
        Status switch
        {
            ComparisonStatus.Identical =>
                _localizationService.GetString("Comparison.Table.Summary.Identical"),

            ComparisonStatus.SourceOnly =>
                _localizationService.Format(
                    "Comparison.Table.Summary.SourceOnlyFormat",
                    SourceColumnCount,
                    DifferentIndexCount,
                    DifferentForeignKeyCount),

            ComparisonStatus.TargetOnly =>
                _localizationService.Format(
                    "Comparison.Table.Summary.TargetOnlyFormat",
                    TargetColumnCount,
                    DifferentIndexCount,
                    DifferentForeignKeyCount),

            _ =>
                _localizationService.Format(
                    "Comparison.Table.Summary.DifferentFormat",
                    DifferentTablePropertyCount,
                    DifferentColumnCount,
                    DifferentIndexCount,
                    DifferentForeignKeyCount)
        };

    public int DifferentIndexCount { get; }
    /// <summary>
    /// Sums the four difference counts; for example 2 columns, 1 index, 0 properties and 1 foreign
    /// key give 4.
    /// </summary>
    public int TotalDifferenceCount =>
        DifferentColumnCount +
        DifferentIndexCount +
        DifferentTablePropertyCount +
        DifferentForeignKeyCount;
    public int DifferentTablePropertyCount { get; }
    public int DifferentForeignKeyCount { get; }

    public void RefreshLocalization()
    {
        // The list is rebuilt before the notifications below, so bindings receive labels and
        // status text in the new language.
        TablePropertyComparisons = CreateTablePropertyComparisons();
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(DifferenceSummary));
        OnPropertyChanged(nameof(TablePropertyComparisons));

        // Each child view model keeps its own localized text and must be refreshed separately.
        foreach (var column in Columns)
        {
            column.RefreshLocalization();
        }

        foreach (var index in Indexes)
        {
            index.RefreshLocalization();
        }

        foreach (var foreignKey in ForeignKeys)
        {
            foreignKey.RefreshLocalization();
        }
    }

    /// <summary>
    /// Always returns exactly three rows, in a fixed order: engine, default character set, default
    /// collation.
    /// </summary>
    private IReadOnlyList<ColumnPropertyComparisonItemViewModel> CreateTablePropertyComparisons()
    {
        var sourceTable = _result.SourceTable;
        var targetTable = _result.TargetTable;

        return
        [
            CreateTablePropertyComparison(
                TableDifferenceKind.Engine,
                "Comparison.TableProperty.Engine",
                FormatOptionalValue(sourceTable, sourceTable?.Engine),
                FormatOptionalValue(targetTable, targetTable?.Engine)),

            CreateTablePropertyComparison(
                TableDifferenceKind.DefaultCharacterSet,
                "Comparison.TableProperty.DefaultCharacterSet",
                FormatOptionalValue(sourceTable, sourceTable?.DefaultCharacterSetName),
                FormatOptionalValue(targetTable, targetTable?.DefaultCharacterSetName)),

            CreateTablePropertyComparison(
                TableDifferenceKind.DefaultCollation,
                "Comparison.TableProperty.DefaultCollation",
                FormatOptionalValue(sourceTable, sourceTable?.DefaultCollationName),
                FormatOptionalValue(targetTable, targetTable?.DefaultCollationName))
        ];
    }

    private ColumnPropertyComparisonItemViewModel CreateTablePropertyComparison(
        TableDifferenceKind differenceKind,
        string propertyResourceKey,
        string sourceValue,
        string targetValue)
    {
        // A table present on only one side marks every property as different, whatever difference
        // kinds are recorded.
        var isDifferent =
            _result.Status is ComparisonStatus.SourceOnly or ComparisonStatus.TargetOnly ||
            _result.Differences.Contains(differenceKind);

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

    private string FormatOptionalValue(
        DatabaseTable? table,
        string? value)
    {
        // A missing table shows a dash. This is distinct from a table that exists but has an empty
        // or whitespace value, which shows the localized not-set text.
        if (table is null)
        {
            return "—";
        }

        return string.IsNullOrWhiteSpace(value)
            ? _localizationService.GetString("Comparison.Value.NotSet")
            : value;
    }

    /// <summary>
    /// Unrecognised status values map to the unknown key instead of throwing.
    /// </summary>
    internal static string GetStatusResourceKey(ComparisonStatus status) =>
        status switch
        {
            ComparisonStatus.Identical => "Comparison.ItemStatus.Identical",
            ComparisonStatus.SourceOnly => "Comparison.ItemStatus.SourceOnly",
            ComparisonStatus.TargetOnly => "Comparison.ItemStatus.TargetOnly",
            ComparisonStatus.Different => "Comparison.ItemStatus.Different",
            _ => "Comparison.ItemStatus.Unknown"
        };
}
