/*
 * Holds the services both diagnosis pages share: the engine, the adapter picker, the gate,
 * feedback, clipboard, files, formatting, the tool version and time. MainViewModel builds one and
 * hands it to each page. ReportError passes an unexpected failure to the callback it was given.
 */
using NetDoctor.Contracts;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Services;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>What every page is given, built once by MainViewModel.</summary>
internal sealed record PageServices(
    INetDoctorEngine Engine,
    AdapterPickerViewModel Adapters,
    DiagnosisGate Gate,
    Feedback Feedback,
    IClipboardService Clipboard,
    IReportFileService Files,
    ValueFormat Format,
    string ToolVersion,
    TimeProvider Time,
    Action<Exception> OnError)
{
    /// <summary>Hands a failure that should not have happened to the window.</summary>
    public void ReportError(Exception exception) => OnError(exception);
}
