/*
 * Contract that restores a WPF window's placement and then tracks its changes.
 */
using System.Windows;

namespace DBCompare.App.Services;

public interface IWindowPlacementService
{
    void RestoreAndTrack(Window window);
}
