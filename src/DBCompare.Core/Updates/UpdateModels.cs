/*
 * Lists how the application was distributed, and every outcome an update check can report, from
 * handing the check to a store or to enterprise management up to failure or an invalid manifest or
 * version.
 */
namespace DBCompare.Core.Updates;

public enum DistributionChannel
{
    Unknown,
    MicrosoftStore,
    MsixDirect,
    EnterpriseManaged,
    DirectDownload
}

public enum UpdateCheckStatus
{
    Unknown,
    Disabled,
    DelegatedToStore,
    DelegatedToEnterprise,
    NoManifestConfigured,
    UpToDate,
    UpdateAvailable,
    UpdateRequired,
    Failed,
    InvalidManifest,
    InvalidCurrentVersion
}
