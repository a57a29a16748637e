/*
 * Pairs an SSL mode value with a resource key whose text is looked up on every read of
 * DisplayName, so the label follows the current language. The connection view model calls
 * RefreshLocalization when the language changes, which raises the notification that makes bindings
 * read the label again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DBCompare.App.Services;
using DBCompare.Providers.Abstractions.Enums;

namespace DBCompare.App.ViewModels;

public sealed class DatabaseSslModeOption : ObservableObject
{
    private readonly ILocalizationService _localizationService;
    private readonly string _displayNameResourceKey;

    public DatabaseSslModeOption(
        DatabaseSslMode value,
        string displayNameResourceKey,
        ILocalizationService localizationService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayNameResourceKey);
        ArgumentNullException.ThrowIfNull(localizationService);

        Value = value;
        _displayNameResourceKey = displayNameResourceKey;
        _localizationService = localizationService;
    }

    public DatabaseSslMode Value { get; }
    public string DisplayName => _localizationService.GetString(_displayNameResourceKey);

    public void RefreshLocalization() => OnPropertyChanged(nameof(DisplayName));
}
