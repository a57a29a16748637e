using System.Reflection;
using DBCompare.App.Services;

namespace DBCompare.App.ViewModels;

/// <summary>
/// Exposes localized About-dialog content.
/// </summary>
public sealed class AboutDialogViewModel
{
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Resolved once per process. GetEntryAssembly can return null, for example when the runtime is
    /// hosted from unmanaged code, so the declaring assembly serves as the fallback.
    /// </summary>
    private static readonly Assembly ApplicationAssembly = Assembly.GetEntryAssembly() ?? typeof(AboutDialogViewModel).Assembly;

    public AboutDialogViewModel(ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        _localizationService = localizationService;
    }

    /// <summary>
    /// Tries the title attribute first, then the assembly's simple name, then a fixed literal.
    /// </summary>
    public string ApplicationName =>
        ApplicationAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title
        ?? ApplicationAssembly.GetName().Name
        ?? "SchemaWerk";

    public string Description => _localizationService.GetString("About.Description");

    public string VersionText => _localizationService.Format("About.VersionFormat", GetApplicationVersion());

    public string StudioText => _localizationService.Format("About.DevelopedByFormat", GetCompanyName());

    public string TechnologyText => _localizationService.GetString("About.Technology");

    public string CopyrightText
        => ApplicationAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
           ?? $"Copyright © {GetCompanyName()} 2026";

    public string LiabilityNoticeText => _localizationService.GetString("About.LiabilityNotice");

    private static string GetCompanyName()
        => ApplicationAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "Contoso Works";

    private string GetApplicationVersion()
    {
        var informationalVersion = ApplicationAssembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Drops build metadata after the first '+', so an informational version of
            // 1.4.0+abc123 becomes 1.4.0.
            var metadataSeparatorIndex = informationalVersion.IndexOf('+');

            return metadataSeparatorIndex < 0
                ? informationalVersion
                : informationalVersion[..metadataSeparatorIndex];
        }

        var version = ApplicationAssembly.GetName().Version;

        if (version is null)
        {
            return _localizationService.GetString("About.UnknownVersion");
        }

        // A Version built from only major and minor reports Build as -1, so 2.3 stays "2.3" rather
        // than "2.3.-1". Revision is never shown.
        return version.Build < 0
            ? $"{version.Major}.{version.Minor}"
            : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
