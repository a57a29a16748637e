/*
 * Contract for showing the user the result of an update check.
 */
using DBCompare.Core.Updates;

namespace DBCompare.App.Services.Updates;

public interface IUpdateDialogService
{
    void ShowUpdateCheckResult(UpdateCheckResult result);
}
