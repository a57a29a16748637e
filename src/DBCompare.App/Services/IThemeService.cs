/*
 * Contract for reading, initializing and applying the colour theme mode.
 */
namespace DBCompare.App.Services;

public interface IThemeService
{
    AppThemeMode CurrentMode { get; }

    void Initialize();

    void Apply(AppThemeMode mode);
}
