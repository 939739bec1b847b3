/*
 * Puts report text on the system clipboard and reports failure as false, not as an exception.
 */
using NetDoctor.Presentation.Services;

namespace NetDoctor.Desktop.Services;

/// <summary>Copies report text through the Windows clipboard.</summary>
internal sealed class WpfClipboardService : IClipboardService
{
    public bool TrySetText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            // With copy set to true, the text stays on the clipboard after the application exits.
            System.Windows.Clipboard.SetDataObject(text, copy: true);
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // The clipboard is a system-wide resource another application may hold.
            return false;
        }
    }
}
