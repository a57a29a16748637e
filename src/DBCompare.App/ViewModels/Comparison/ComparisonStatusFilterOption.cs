/*
 * Wraps a status filter kind with a display name that is looked up through the localization
 * service on every read, using the resource key given at construction.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;

using DBCompare.App.Services;

namespace DBCompare.App.ViewModels.Comparison;

/// <summary>
/// Represents a selectable status filter option.
/// </summary>
public sealed class ComparisonStatusFilterOption : ObservableObject
{
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// The key is stored instead of the translated text, so the name follows whatever language is
    /// current when it is read.
    /// </summary>
    private readonly string _displayNameResourceKey;

    /// <summary>
    /// Initializes a new instance of the <see cref="ComparisonStatusFilterOption"/> class.
    /// </summary>
    public ComparisonStatusFilterOption(
        ComparisonStatusFilterKind kind,
        string displayNameResourceKey,
        ILocalizationService localizationService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayNameResourceKey);
        ArgumentNullException.ThrowIfNull(localizationService);

        Kind = kind;
        _displayNameResourceKey = displayNameResourceKey;
        _localizationService = localizationService;
    }

    /// <summary>
    /// Gets the filter kind.
    /// </summary>
    public ComparisonStatusFilterKind Kind { get; }

    /// <summary>
    /// Gets the localized display name.
    /// </summary>
    public string DisplayName =>
        _localizationService.GetString(_displayNameResourceKey);

    /// <summary>
    /// Refreshes localized display properties.
    /// </summary>
    public void RefreshLocalization()
    {
        // Nothing is cached, so raising the notification is enough for bound views to fetch the
        // name in the new language.
        OnPropertyChanged(nameof(DisplayName));
    }
}
