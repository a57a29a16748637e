/*
 * Supplies the running application's current version as a string.
 */
namespace DBCompare.Core.Updates;

public interface IAppVersionProvider
{
    string GetCurrentVersion();
}
