/*
 * Puts text on the system clipboard and reports success as a boolean instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Threading;
using WpfClipboard = System.Windows.Clipboard;

namespace DBCompare.App.Services;

public sealed class ClipboardService : IClipboardService
{
    public bool TrySetText(string? text)
    {
        // Null or empty text is refused and returns false without touching the clipboard.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        try
        {
            WpfClipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
        catch (ThreadStateException)
        {
            return false;
        }
    }
}
