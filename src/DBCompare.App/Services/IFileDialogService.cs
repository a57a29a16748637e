/*
 * Contract for letting the user pick a CA certificate file, returning null on cancel.
 */
namespace DBCompare.App.Services;

public interface IFileDialogService
{
    string? SelectCaCertificateFile(string? currentFilePath = null);
}
