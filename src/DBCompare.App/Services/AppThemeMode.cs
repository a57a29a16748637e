/*
 * The colour themes the user can choose, with System following the Windows app theme.
 */
namespace DBCompare.App.Services;

public enum AppThemeMode
{
    System,
    Light,
    Dark
}
