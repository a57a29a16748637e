/*
 * Restores a window's size, position and maximized state from
 * ApplicationPaths.WindowPlacementFilePath and saves them again when the window closes.
 */
using System.Text.Json;
using System.Windows;

namespace DBCompare.App.Services;

public sealed class WindowPlacementService : IWindowPlacementService
{
    public void RestoreAndTrack(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        try
        {
            if (File.Exists(ApplicationPaths.WindowPlacementFilePath)
                && JsonSerializer.Deserialize<WindowPlacement>(
                    File.ReadAllText(ApplicationPaths.WindowPlacementFilePath)) is { } placement)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = placement.Left;
                window.Top = placement.Top;
                window.Width = placement.Width;
                window.Height = placement.Height;
                window.WindowState = placement.IsMaximized ? WindowState.Maximized : WindowState.Normal;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Ohne lesbare Platzierung öffnet das Fenster an seiner Standardposition.
        }

        window.Closing += (_, _) => Save(window);
    }

    private static void Save(Window window)
    {
        var bounds = window.RestoreBounds;
        var placement = new WindowPlacement(
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            window.WindowState == WindowState.Maximized);

        try
        {
            Directory.CreateDirectory(ApplicationPaths.SettingsDirectoryPath);
            File.WriteAllText(ApplicationPaths.WindowPlacementFilePath, JsonSerializer.Serialize(placement));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Die Platzierung wird beim nächsten Schließen erneut gespeichert.
        }
    }

    private sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool IsMaximized);
}
