/*
 * Supplies the running version from the App assembly's version (major.minor.build).
 */
using System.Reflection;
using DBCompare.Core.Updates;

namespace DBCompare.App.Services.Updates;

public sealed class AssemblyAppVersionProvider : IAppVersionProvider
{
    public string GetCurrentVersion() =>
        typeof(AssemblyAppVersionProvider).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
}
