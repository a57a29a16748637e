/*
 * One row of the SQL issue list, built from a generator issue or from a selection conflict (which
 * always blocks): the affected object in the current language, the severity label and the message.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using DBCompare.App.Services;
using DBCompare.Core.Comparison;
using DBCompare.SqlGeneration.Models;

namespace DBCompare.App.ViewModels;

/// <summary>
/// Represents one issue found while checking or generating the SQL script.
/// </summary>
public sealed class SqlGenerationIssueItemViewModel : ObservableObject
{
    private readonly ILocalizationService _localizationService;
    private readonly SchemaChangeOperation _operation;

    public SqlGenerationIssueItemViewModel(
        SqlGenerationIssue issue,
        ILocalizationService localizationService)
        : this(issue?.Operation!, issue?.Message!, issue?.IsBlocking ?? false, localizationService)
    {
    }

    public SqlGenerationIssueItemViewModel(
        SchemaChangeSelectionIssue issue,
        ILocalizationService localizationService)
        : this(issue?.Operation!, issue?.Message!, true, localizationService)
    {
    }

    private SqlGenerationIssueItemViewModel(
        SchemaChangeOperation operation,
        string message,
        bool isBlocking,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(localizationService);

        _operation = operation;
        Message = message;
        IsBlocking = isBlocking;
        _localizationService = localizationService;
    }

    public string Message { get; }

    public bool IsBlocking { get; }

    public string ObjectName =>
        SchemaChangeOperationText.CreateObjectName(_operation, _localizationService);

    public string SeverityText =>
        _localizationService.GetString(IsBlocking ? "SqlPreview.Issue.Blocking" : "SqlPreview.Issue.Warning");

    /// <summary>
    /// Refreshes localized display properties.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(ObjectName));
        OnPropertyChanged(nameof(SeverityText));
    }
}
