/*
 * Contract for putting text on the clipboard, reporting success instead of throwing.
 */
namespace DBCompare.App.Services;

public interface IClipboardService
{
    bool TrySetText(string? text);
}
