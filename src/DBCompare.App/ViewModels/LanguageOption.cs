/*
 * Pairs an application language value with its display name.
 */
using DBCompare.App.Services;

namespace DBCompare.App.ViewModels;

public sealed record LanguageOption(AppLanguage Language, string DisplayName);
