/*
 * Lets the user pick an export path with the save dialog, and takes the report format from the
 * chosen extension. WriteAsync then writes the content on a worker thread to a temporary file
 * beside the target, and moves it over the target.
 */
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using NetDoctor.Presentation.Reports;
using NetDoctor.Presentation.Services;
using WpfWindow = System.Windows.Window;

namespace NetDoctor.Desktop.Services;

/// <summary>Picks an export destination with the native save dialog and writes it atomically.</summary>
internal sealed class WpfReportFileService : IReportFileService
{
    internal const string Filter =
        "JSON report (*.json)|*.json|Text report (*.txt)|*.txt";

    /// <summary>
    /// The owner is resolved each time the dialog opens, and may be null.
    /// </summary>
    private readonly Func<WpfWindow?> _owner;

    /// <summary>Initializes the service.</summary>
    /// <param name="owner">The window the save dialog belongs to.</param>
    public WpfReportFileService(Func<WpfWindow?> owner)
    {
        _owner = owner;
    }

    /// <inheritdoc />
    public SaveTarget? PickTarget(string suggestedFileName)
    {
        ArgumentNullException.ThrowIfNull(suggestedFileName);
        var dialog = new SaveFileDialog
        {
            Title = "Export the NetDoctor report",
            FileName = suggestedFileName,
            DefaultExt = ".json",
            Filter = Filter,
            FilterIndex = 1,
            AddExtension = true,
            OverwritePrompt = true,
            ValidateNames = true,
        };
        // ShowDialog returns null or false when the user cancels or closes the dialog, and both
        // count as no choice.
        if (dialog.ShowDialog(_owner()) != true)
        {
            return null;
        }

        // The chosen file name decides the format.
        return new SaveTarget(dialog.FileName, ReportExport.FormatOf(dialog.FileName));
    }

    /// <inheritdoc />
    public async Task WriteAsync(string path, string content, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(content);
        // Only fully qualified paths are accepted, so the temporary file name built from the path
        // is unambiguous.
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("The report must be saved to a full path.", nameof(path));
        }

        await Task.Run(
            () =>
            {
                // The temporary file sits in the target's folder, so the move stays on one volume.
                // Eight hex characters from a new Guid keep concurrent exports apart.
                var temp = path + ".netdoctor-" + Guid.NewGuid().ToString("N")[..8] + ".tmp";
                try
                {
                    // UTF-8 is written without a byte order mark.
                    File.WriteAllText(temp, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                    File.Move(temp, path, overwrite: true);
                }
                finally
                {
                    // After a successful move the temporary file is gone. This only removes it
                    // when writing or moving failed.
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
            },
            cancellationToken).ConfigureAwait(false);
    }
}
