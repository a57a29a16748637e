/*
 * Presents one foreign key's comparison result: whether it differs, a status text, a one-line
 * definition of each side, and a comma-separated list of what changed. All text is computed on
 * every read from the stored result, so RefreshLocalization only has to raise notifications after
 * a language switch. An absent side, meaning a null source or target key, is shown as a dash.
 */
using System;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using DBCompare.App.Services;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.App.ViewModels.Comparison;

/// <summary>
/// Provides a localized view of one foreign key comparison result.
/// </summary>
public sealed class ForeignKeyComparisonItemViewModel :
    ObservableObject
{
    /// <summary>
    /// The result is kept so definitions and difference texts can be rebuilt on each read.
    /// </summary>
    private readonly ForeignKeyComparisonResult _result;

    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ForeignKeyComparisonItemViewModel"/> class.
    /// </summary>
    /// <param name="result">The underlying foreign key comparison result.</param>
    /// <param name="localizationService">The service used to resolve localized strings.</param>
    public ForeignKeyComparisonItemViewModel(
        ForeignKeyComparisonResult result,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(localizationService);

        _result = result;
        _localizationService = localizationService;

        Name = result.Name;
        // IsDifferent is derived from Status alone, so any status other than Identical counts as
        // different, including the single-sided ones.
        Status = result.Status;
    }

    /// <summary>
    /// Gets the foreign key name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the comparison status.
    /// </summary>
    public ComparisonStatus Status { get; }

    /// <summary>
    /// Gets a value indicating whether the foreign key differs between systems.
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
    /// Gets the normalized source foreign key definition.
    /// </summary>
    public string SourceDefinition =>
        CreateDefinition(_result.SourceForeignKey);

    /// <summary>
    /// Gets the normalized target foreign key definition.
    /// </summary>
    public string TargetDefinition =>
        CreateDefinition(_result.TargetForeignKey);

    /// <summary>
    /// Gets the localized list of detected differences.
    /// </summary>
    public string DifferencesText =>
        CreateDifferencesText();

    /// <summary>
    /// Refreshes localized display properties.
    /// </summary>
    public void RefreshLocalization()
    {
        // Name and IsDifferent are not raised because neither depends on language.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(SourceDefinition));
        OnPropertyChanged(nameof(TargetDefinition));
        OnPropertyChanged(nameof(DifferencesText));
    }

    private string CreateDefinition(
        DatabaseForeignKey? foreignKey)
    {
        if (foreignKey is null)
        {
            return "—";
        }

        // The local and referenced column lists are both projected from Columns in its own order,
        // so the nth local column pairs with the nth referenced column.
        string localColumns = string.Join(
            ", ",
            foreignKey.Columns.Select(column => column.ColumnName));

        string referencedColumns = string.Join(
            ", ",
            foreignKey.Columns.Select(
                column => column.ReferencedColumnName));

        // Example: a key on customer_id referencing shop.customers(id), with Cascade on update and
        // NoAction on delete, renders as (customer_id) -> shop.customers(id) ON UPDATE CASCADE ON
        // DELETE NO ACTION.
        return
            $"({localColumns}) -> " +
            $"{foreignKey.ReferencedSchemaName}.{foreignKey.ReferencedTableName}" +
            $"({referencedColumns}) " +
            $"ON UPDATE {FormatReferentialAction(foreignKey.UpdateAction)} " +
            $"ON DELETE {FormatReferentialAction(foreignKey.DeleteAction)}";
    }

    private static string FormatReferentialAction(
        DatabaseReferentialAction action)
    {
        // Action keywords stay untranslated, and any value without its own arm is written as
        // RESTRICT.
        return action switch
        {
            DatabaseReferentialAction.Cascade => "CASCADE",
            DatabaseReferentialAction.SetNull => "SET NULL",
            DatabaseReferentialAction.NoAction => "NO ACTION",
            DatabaseReferentialAction.SetDefault => "SET DEFAULT",
            _ => "RESTRICT"
        };
    }

    private string CreateDifferencesText()
    {
        // Only Different lists individual kinds; any status without an arm gives an empty string.
        return _result.Status switch
        {
            ComparisonStatus.Identical =>
                _localizationService.GetString(
                    "Comparison.ForeignKey.Differences.None"),

            ComparisonStatus.SourceOnly =>
                _localizationService.GetString(
                    "Comparison.ForeignKey.Differences.MissingInTarget"),

            ComparisonStatus.TargetOnly =>
                _localizationService.GetString(
                    "Comparison.ForeignKey.Differences.OnlyInTarget"),

            ComparisonStatus.Different =>
                string.Join(
                    ", ",
                    _result.Differences.Select(GetDifferenceDisplayName)),

            _ => string.Empty
        };
    }

    private string GetDifferenceDisplayName(
        ForeignKeyDifferenceKind difference)
    {
        // Each listed foreign key difference kind maps to a property key in the ForeignKey
        // resource group.
        string resourceKey = difference switch
        {
            ForeignKeyDifferenceKind.ReferencedSchema =>
                "Comparison.ForeignKey.Property.ReferencedSchema",

            ForeignKeyDifferenceKind.ReferencedTable =>
                "Comparison.ForeignKey.Property.ReferencedTable",

            ForeignKeyDifferenceKind.Columns =>
                "Comparison.ForeignKey.Property.Columns",

            ForeignKeyDifferenceKind.UpdateAction =>
                "Comparison.ForeignKey.Property.UpdateAction",

            ForeignKeyDifferenceKind.DeleteAction =>
                "Comparison.ForeignKey.Property.DeleteAction",

            _ => string.Empty
        };

        // An unmapped kind falls back to its enum name rather than leaving a blank entry in the
        // joined list.
        return string.IsNullOrEmpty(resourceKey)
            ? difference.ToString()
            : _localizationService.GetString(resourceKey);
    }
}
