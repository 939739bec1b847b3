/*
 * Declares report formats and a service that picks a save target and writes report text to a path.
 */
namespace NetDoctor.Presentation.Services;

public enum ReportFormat { Text, Json }

/// <summary>Picks a save target and writes report content to it.</summary>
public interface IReportFileService
{
    SaveTarget? PickTarget(string suggestedFileName);
    Task WriteAsync(string path, string content, CancellationToken cancellationToken);
}
