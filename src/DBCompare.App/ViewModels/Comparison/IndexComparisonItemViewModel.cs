/*
 * Presents one index's comparison result: whether it differs, a status text, a one-line definition
 * of each side, and a comma-separated list of what changed. All text is computed on every read
 * from the stored result, so RefreshLocalization only has to raise notifications after a language
 * switch. An absent side is shown as a dash.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using DBCompare.App.Services;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.App.ViewModels.Comparison;

/// <summary>
/// Provides a localized view of one index comparison result.
/// </summary>
public sealed class IndexComparisonItemViewModel :
    ObservableObject
{
    private readonly IndexComparisonResult _result;

    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="IndexComparisonItemViewModel"/> class.
    /// </summary>
    /// <param name="result">The underlying index comparison result.</param>
    /// <param name="localizationService">The service used to resolve localized strings.</param>
    public IndexComparisonItemViewModel(
        IndexComparisonResult result,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(localizationService);

        _result = result;
        _localizationService = localizationService;

        Name = result.Name;
        Status = result.Status;
    }

    /// <summary>
    /// Gets the index name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the comparison status.
    /// </summary>
    public ComparisonStatus Status { get; }

    /// <summary>
    /// Gets a value indicating whether the index differs between systems.
    /// </summary>
    public bool IsDifferent =>
        Status != ComparisonStatus.Identical;

    /// <summary>
    /// Gets the localized comparison status text.
    /// </summary>
    public string StatusText =>
        _localizationService.GetString(
            TableComparisonItemViewModel.GetStatusResourceKey(Status));

    /// <summary>
    /// Gets the source index definition.
    /// </summary>
    public string SourceDefinition =>
        CreateDefinition(_result.SourceIndex);

    /// <summary>
    /// Gets the target index definition.
    /// </summary>
    public string TargetDefinition =>
        CreateDefinition(_result.TargetIndex);

    /// <summary>
    /// Gets the localized list of detected differences.
    /// </summary>
    public string DifferencesText =>
        _result.Status switch
        {
            ComparisonStatus.Identical =>
                _localizationService.GetString("Comparison.Index.Differences.None"),

            ComparisonStatus.SourceOnly =>
                _localizationService.GetString("Comparison.Index.Differences.MissingInTarget"),

            ComparisonStatus.TargetOnly =>
                _localizationService.GetString("Comparison.Index.Differences.OnlyInTarget"),

            ComparisonStatus.Different =>
                string.Join(
                    ", ",
                    _result.Differences.Select(difference => _localizationService.GetString(difference switch
                    {
                        IndexDifferenceKind.Unique => "Comparison.Index.Property.Unique",
                        IndexDifferenceKind.Primary => "Comparison.Index.Property.Primary",
                        IndexDifferenceKind.IndexType => "Comparison.Index.Property.IndexType",
                        IndexDifferenceKind.Visibility => "Comparison.Index.Property.Visibility",
                        _ => "Comparison.Index.Property.KeyParts"
                    }))),

            _ => string.Empty
        };

    /// <summary>
    /// Refreshes localized display properties.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(DifferencesText));
    }

    private static string CreateDefinition(DatabaseIndex? index)
    {
        if (index is null)
        {
            return "—";
        }

        // Example: UNIQUE (name(20), created_at DESC) USING BTREE INVISIBLE.
        var keyParts = string.Join(
            ", ",
            index.Columns.Select(column =>
                (column.ColumnName ?? $"({column.Expression})") +
                (column.PrefixLength is { } prefixLength ? $"({prefixLength})" : string.Empty) +
                (column.SortDirection == DatabaseIndexSortDirection.Descending ? " DESC" : string.Empty)));

        return (index.IsPrimary ? "PRIMARY KEY" : index.IsUnique ? "UNIQUE" : "INDEX") +
               $" ({keyParts}) USING {index.IndexType}" +
               (index.IsVisible ? string.Empty : " INVISIBLE");
    }
}
