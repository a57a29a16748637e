/*
 * One selectable row of the change plan: the operation with its kind, risk and dependency flag, a
 * selection that raises PropertyChanged, and the object name, description and risk label in the
 * current language. The texts are resolved on each read, so RefreshLocalization only raises
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using DBCompare.App.Services;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;

namespace DBCompare.App.ViewModels;

/// <summary>
/// Represents one planned schema change that the user can select.
/// </summary>
public sealed class SchemaChangeOperationItemViewModel : ObservableObject
{
    private readonly ILocalizationService _localizationService;
    private bool _isSelected;

    /// <summary>
    /// Initializes a new instance of the <see cref="SchemaChangeOperationItemViewModel"/> class.
    /// </summary>
    /// <param name="operation">The planned operation.</param>
    /// <param name="localizationService">The service used to resolve localized strings.</param>
    public SchemaChangeOperationItemViewModel(
        SchemaChangeOperation operation,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(localizationService);

        Operation = operation;
        _localizationService = localizationService;
    }

    /// <summary>
    /// Gets the planned operation.
    /// </summary>
    public SchemaChangeOperation Operation { get; }

    public SchemaChangeKind Kind => Operation.Kind;

    public SchemaChangeRisk Risk => Operation.Risk;

    public bool IsDependencyOperation => Operation.IsDependencyOperation;

    /// <summary>
    /// Gets or sets a value indicating whether the operation is part of the script.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string ObjectName =>
        SchemaChangeOperationText.CreateObjectName(Operation, _localizationService);

    public string Description =>
        SchemaChangeOperationText.CreateDescription(Operation, _localizationService);

    public string RiskText =>
        SchemaChangeOperationText.GetRiskText(Operation.Risk, _localizationService);

    /// <summary>
    /// Refreshes localized display properties.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(ObjectName));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(RiskText));
    }
}
