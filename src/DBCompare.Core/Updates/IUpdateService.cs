/*
 * Contract for an asynchronous, cancellable update check that returns an UpdateCheckResult.
 */
namespace DBCompare.Core.Updates;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default);
}
