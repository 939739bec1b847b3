namespace NetDoctor.Presentation.Services;

/// <summary>Where a report is saved, and in which format.</summary>
public sealed record SaveTarget(string Path, ReportFormat Format);
