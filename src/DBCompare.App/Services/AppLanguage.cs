/*
 * The display languages the user can choose, with System following the operating system.
 */
namespace DBCompare.App.Services;

public enum AppLanguage
{
    System,
    German,
    English,
    French
}
