/*
 * Abstracts placing text on the clipboard, reporting success as a bool.
 */
namespace NetDoctor.Presentation.Services;

public interface IClipboardService
{
    bool TrySetText(string text);
}
