/*
 * The window's jobs, driven through MainViewModel built as the desktop builds it: the real engine
 * over the test platform, small clipboard and file doubles, an invariant UTC formatter and the
 * system time. Commands are awaited through their tasks; a run that must stay running waits on a
 * platform answer that blocks until the run's token is cancelled.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Platform;
using NetDoctor.Presentation.Formatting;
using NetDoctor.Presentation.Services;
using NetDoctor.Presentation.ViewModels;
using NetDoctor.Tests.Support;

namespace NetDoctor.Tests.Presentation;

/// <summary>
/// Each test runs inside OnWindow with a freshly built view model, and _window is set only there.
/// Dispose removes just the export folder, because the view model is disposed by the using inside
/// OnWindow.
/// </summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Upper bound on every wait for a blocked ping or a picker refresh, so a view model that never
    /// gets there fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Shared by every platform call. Tests change its Http answer or Configuration mid-test and
    /// read its Sent list to see which probes went out.
    /// </summary>
    private readonly TestPlatform _platform = new();
    /// <summary>
    /// Wraps _platform, so it is set in the constructor: a field initializer cannot refer to the
    /// instance field _platform.
    /// </summary>
    private readonly BlockingPlatform _blocking;
    private readonly Clipboard _clipboard = new();
    private readonly Files _files = new();
    /// <summary>
    /// Assigned only inside OnWindow before the test body runs, so test bodies may read it without
    /// a null check.
    /// </summary>
    private MainViewModel _window = null!;

    public MainViewModelTests() => _blocking = new BlockingPlatform(_platform);

    public void Dispose() => Directory.Delete(_files.Folder, recursive: true);

    /// <summary>
    /// Builds the window's view model on a single thread with its own synchronization context, as
    /// the desktop builds it on its interface thread, and runs the test there.
    /// </summary>
    private Task OnWindow(Func<Task> test) => UiThread.Run(async () =>
    {
        // The engine gets the blocking wrapper rather than _platform so that a test can hold a run
        // in Running; the using disposes the view model on the same thread once the test body
        // ends.
        using var window = new MainViewModel(new NetDoctorEngine(_blocking), _clipboard, _files,
            new ValueFormat(CultureInfo.InvariantCulture, TimeZoneInfo.Utc), TimeProvider.System, "1.0-test");
        // Test bodies take no parameters and reach the view model through this field.
        _window = window;
        // Awaited first, so each test starts with the adapter list and both disclosures already
        // loaded.
        await window.InitializeAsync();
        await test();
    });

    [Fact]
    public Task InitializeFillsTheAdapterListAndBothDisclosures() => OnWindow(() =>
    {
        Assert.Equal(AdapterListState.Ready, _window.Adapters.State);
        // The entry with a null adapter id stands first, then the test platform's adapter {E7}.
        Assert.Equal(new string?[] { null, "{E7}" }, _window.Adapters.Choices.Select(c => c.Selection.AdapterId));
        foreach (var page in new DiagnosisPageViewModel[] { _window.Internet, _window.Gaming })
        {
            Assert.Equal(PageState.Ready, page.State);
            Assert.Equal(DisclosureStatus.Current, page.DisclosureStatus);
            Assert.True(page.Disclosure is { CanRun: true, DestinationCount: > 0 });
            Assert.True(page.CanStart);
        }
        // Loading the window reads configuration only; no probe is sent until a run starts.
        Assert.Empty(_platform.Sent);
        return Task.CompletedTask;
    });

    [Fact]
    public Task InternetStartEndsInAReportWithVerdictAndNextSteps() => OnWindow(async () =>
    {
        // Every HTTP probe now times out, which keeps the verdict from being Healthy.
        _platform.Http = _ => new HttpReply { Failure = HttpFailure.Timeout, ElapsedMs = 5000 };

        // Awaiting the command's task covers the whole run, so the report is in place on the next
        // line.
        await _window.Internet.StartCommand.ExecuteAsync();

        Assert.Equal(PageState.Finished, _window.Internet.State);
        var report = Assert.IsType<ReportViewModel>(_window.Internet.Report);
        Assert.Equal(DiagnosticCompletion.Completed, report.Source.Completion);
        Assert.NotEqual(VerdictOutcome.Healthy, report.Source.Verdict.Outcome);
        // The shown outcome text is the Wording label of the engine's own verdict outcome.
        Assert.Equal(Wording.Outcome(report.Source.Verdict.Outcome).Text, report.Verdict.Outcome.Text);
        Assert.NotEmpty(report.NextSteps);
        Assert.True(_window.Internet.ShowsReport);
        Assert.False(_window.IsBusy);
        Assert.NotEmpty(_platform.Sent);
    });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public Task GamingLoadAsksForConfirmationFirst(bool confirm) => OnWindow(async () =>
    {
        var gaming = _window.Gaming;
        // Asking for the load test changes what the disclosure must cover; awaiting the pending
        // disclosure lets Start see the updated one.
        gaming.LoadRequested = true;
        await gaming.PendingDisclosure;

        // With a load requested, Start stops at a confirmation step and sends nothing.
        await gaming.StartCommand.ExecuteAsync();

        Assert.Equal(PageState.ConfirmingLoad, gaming.State);
        Assert.True(gaming.IsConfirmingLoad);
        Assert.NotNull(gaming.LoadConfirmation);
        Assert.Empty(_platform.Sent);

        if (confirm)
        {
            // Confirming runs the diagnosis, including the LoadProbe transfer.
            await gaming.ConfirmLoadCommand.ExecuteAsync();
            Assert.Equal(PageState.Finished, gaming.State);
            Assert.Contains(_platform.Sent, probe => probe is LoadProbe);
            var result = gaming.Report!.Gaming!;
            // The expected text follows from the test platform's fixed answers, formatted with the
            // invariant culture.
            Assert.Equal(new[]
            {
                "Your router: median 2.0 ms, 95th percentile 2.0 ms, jitter 0.0 ms, loss 0.0 %, 60 of 60 answered.",
                "The internet (fastest reference server): median 20 ms, 95th percentile 20 ms, jitter 0.0 ms, loss 0.0 %, 60 of 60 answered.",
            }, result.Rows.Select(r => r.AccessibleText));
            Assert.Equal(StatusLabel.Measured, result.Load!.Status);
            Assert.Equal("Download: 8 MB in 2.0 s, average 32 Mbit/s; ended by the server.", result.Load.Headline);
        }
        else
        {
            // Declining returns the page to Ready with no report and leaves Start available again.
            gaming.DeclineLoadCommand.Execute(null);
            Assert.Equal(PageState.Ready, gaming.State);
            Assert.False(gaming.IsConfirmingLoad);
            Assert.Null(gaming.Report);
            Assert.Empty(_platform.Sent);
            Assert.True(gaming.CanStart);
        }
    });

    [Fact]
    public Task CancelStopsARunningDiagnosis() => OnWindow(async () =>
    {
        // From here every ping waits until its run's token is cancelled, so the run stays in
        // Running.
        _blocking.BlockPings = true;

        var run = _window.Internet.StartCommand.ExecuteAsync();
        // Completed by the first ping that blocks, which proves the run has reached probing.
        await _blocking.Blocked.Task.WaitAsync(Patience);
        Assert.Equal(PageState.Running, _window.Internet.State);
        Assert.True(_window.Internet.CancelCommand.CanExecute(null));
        // Cancelling ends the blocked Task.Delay with a cancellation, and the run finishes with a
        // report.
        _window.Internet.CancelCommand.Execute(null);
        await run.WaitAsync(Patience);

        Assert.Equal(PageState.Finished, _window.Internet.State);
        // A cancelled run still yields a report, but its verdict is marked unfinished.
        Assert.Equal(DiagnosticCompletion.Cancelled, _window.Internet.Report!.Source.Completion);
        Assert.False(_window.Internet.Report.Verdict.IsFinished);
        Assert.False(_window.IsBusy);
    });

    [Fact]
    public Task OnlyOneDiagnosisRunsAcrossBothPages() => OnWindow(async () =>
    {
        // The Internet run is held in Running, as in the cancel test, so the gate can be checked
        // while it runs.
        _blocking.BlockPings = true;

        var run = _window.Internet.StartCommand.ExecuteAsync();
        await _blocking.Blocked.Task.WaitAsync(Patience);

        // While one page runs, the window is busy, the adapter picker is locked and the other page
        // cannot start.
        Assert.True(_window.IsBusy);
        Assert.False(_window.Adapters.IsEnabled);
        Assert.False(_window.Gaming.StartCommand.CanExecute(null));
        Assert.Equal(Wording.OtherPageRunning(DiagnosticScenario.General), _window.Gaming.GateNote);
        // Executing the disabled command anyway must leave the Gaming page untouched.
        await _window.Gaming.StartCommand.ExecuteAsync();
        Assert.Equal(PageState.Ready, _window.Gaming.State);

        // Once the run ends, every gate lifts and the note is cleared.
        _window.Internet.CancelCommand.Execute(null);
        await run.WaitAsync(Patience);
        Assert.True(_window.Gaming.StartCommand.CanExecute(null));
        Assert.True(_window.Adapters.IsEnabled);
        Assert.Null(_window.Gaming.GateNote);
    });

    [Fact]
    public Task CopyReportIsRedactedUnlessAskedForTheFullReport() => OnWindow(async () =>
    {
        // A full run with the test platform's default answers gives a report to copy.
        await _window.Internet.StartCommand.ExecuteAsync();
        var page = _window.Internet;

        await page.CopyReportCommand.ExecuteAsync();
        Assert.DoesNotContain("192.168.1.10", _clipboard.Text);
        Assert.Contains("[this computer's IPv4 address 1]", _clipboard.Text);
        Assert.Equal(Wording.Copied(true), _window.Feedback.TransientMessage);

        // Turning redaction off copies the full report, addresses included.
        page.RedactForSharing = false;
        await page.CopyReportCommand.ExecuteAsync();
        Assert.Contains("192.168.1.10", _clipboard.Text);
        Assert.Contains("Full report", _clipboard.Text);
        Assert.Equal(Wording.Copied(false), _window.Feedback.TransientMessage);
    });

    [Fact]
    public Task ExportReportWritesJsonAndText() => OnWindow(async () =>
    {
        await _window.Internet.StartCommand.ExecuteAsync();

        // The first export uses the default Json format, and the second uses Text after Format is
        // switched.
        await _window.Internet.ExportReportCommand.ExecuteAsync();
        _files.Format = ReportFormat.Text;
        await _window.Internet.ExportReportCommand.ExecuteAsync();

        // Single shows that each export wrote exactly one file, named after the internet scenario.
        var json = Assert.Single(Directory.GetFiles(_files.Folder, "netdoctor-internet-*.json"));
        using var document = JsonDocument.Parse(File.ReadAllText(json));
        Assert.True(document.RootElement.GetProperty("redaction").GetProperty("applied").GetBoolean());
        Assert.Equal("diagnose", document.RootElement.GetProperty("command").GetString());
        var text = Assert.Single(Directory.GetFiles(_files.Folder, "netdoctor-internet-*.txt"));
        // The text form starts with its title line, ended by CRLF.
        Assert.StartsWith("NetDoctor report: internet diagnosis\r\n", File.ReadAllText(text));
        // The feedback names the most recent file saved, the text one.
        Assert.Equal(Wording.Saved(Path.GetFileName(text), true), _window.Feedback.TransientMessage);
    });

    [Fact]
    public Task AVanishedAdapterShowsItsProblemAndIsShownAsChosenAgainWhenItReturns() => OnWindow(async () =>
    {
        // {E7} is chosen explicitly, and the disclosure work the choice starts is awaited.
        _window.Adapters.SelectedChoice = _window.Adapters.Choices[1];
        await _window.Internet.PendingDisclosure;
        // The platform now reports only a different adapter, {W9}, so {E7} has gone.
        _platform.Configuration = TestPlatform.Home() with { Adapters = [TestPlatform.Ethernet("{W9}", name: "Other")] };

        // The refresh keeps the missing choice as the selection and blocks Start instead of
        // switching adapters.
        await _window.Adapters.RefreshAsync(CancellationToken.None);

        Assert.True(_window.Adapters.SelectionIsMissing);
        Assert.Equal(Wording.AdapterMissing("Ethernet"), _window.Adapters.Message);
        Assert.Equal("{E7}", _window.Adapters.Selection.AdapterId);
        Assert.False(_window.Internet.CanStart);

        _platform.Configuration = TestPlatform.Home();
        var changed = new List<string?>();
        // Subscribing only after the first refresh records only the changes from the second one.
        _window.Adapters.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await _window.Adapters.RefreshAsync(CancellationToken.None);

        // SelectedChoice is raised again when {E7} returns, so anything bound to it shows it
        // chosen again.
        Assert.Contains(nameof(AdapterPickerViewModel.SelectedChoice), changed);
        Assert.False(_window.Adapters.SelectionIsMissing);
    });

    [Fact]
    public Task ARunOnAnAdapterThatVanishedEndsAdapterChangedAndRefreshesThePicker() => OnWindow(async () =>
    {
        _window.Adapters.SelectedChoice = _window.Adapters.Choices[1];
        await _window.Internet.PendingDisclosure;
        // The adapter goes between the recheck and the run's own read of the configuration.
        _window.Internet.PropertyChanged += (_, e) =>
        {
            // Only the change into Running swaps the configuration; other State changes leave it
            // alone.
            if (e.PropertyName != nameof(DiagnosisPageViewModel.State) || _window.Internet.State != PageState.Running) return;
            _platform.Configuration = TestPlatform.Home() with { Adapters = [TestPlatform.Ethernet("{W9}", name: "Other")] };
        };
        // The picker's refresh after an AdapterChanged end can finish after the start command's
        // task, so the test waits on Refreshed.
        var refreshed = new TaskCompletionSource();
        _window.Adapters.Refreshed += (_, _) => refreshed.TrySetResult();

        await _window.Internet.StartCommand.ExecuteAsync();
        await refreshed.Task.WaitAsync(Patience);

        var report = _window.Internet.Report!;
        Assert.Equal(DiagnosticCompletion.AdapterChanged, report.Source.Completion);
        // For this end, the shown next steps are the engine verdict's own.
        Assert.Equal(report.Source.Verdict.NextSteps, report.NextSteps);
        // The run ended before probing, so nothing was sent.
        Assert.Empty(_platform.Sent);
        Assert.Equal(new string?[] { null, "{W9}" }, _window.Adapters.Choices.Select(c => c.Selection.AdapterId));
        Assert.True(_window.Adapters.SelectionIsMissing);
    });

    /// <summary>
    /// Keeps the last text given and reports every copy as succeeding.
    /// </summary>
    private sealed class Clipboard : IClipboardService
    {
        public string Text { get; private set; } = string.Empty;

        public bool TrySetText(string text)
        {
            Text = text;
            return true;
        }
    }

    /// <summary>Saves into a temporary folder, in the format the test chose.</summary>
    private sealed class Files : IReportFileService
    {
        /// <summary>
        /// Deleted by the test class's Dispose.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("netdoctor-export-").FullName;
        public ReportFormat Format { get; set; } = ReportFormat.Json;

        /// <summary>
        /// Never returns null, so an export always proceeds. The suggested extension is replaced to
        /// match Format: with Format Text, a suggested .json name is saved as .txt.
        /// </summary>
        public SaveTarget? PickTarget(string suggestedFileName) => new(
            Path.Combine(Folder, Path.ChangeExtension(suggestedFileName, Format == ReportFormat.Json ? "json" : "txt")), Format);

        public Task WriteAsync(string path, string content, CancellationToken cancellationToken) =>
            File.WriteAllTextAsync(path, content, cancellationToken);
    }

    /// <summary>The test platform, whose pings can be made to wait until their token is cancelled.</summary>
    private sealed class BlockingPlatform(TestPlatform inner) : INetworkPlatform
    {
        public bool BlockPings { get; set; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's awaiting code from running inline inside
        /// the ping's TrySetResult call.
        /// </summary>
        public TaskCompletionSource Blocked { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IDiagnosticClock Clock => inner.Clock;

        public async Task<ProbeReply?> PingAsync(PingProbe probe, CancellationToken cancellationToken)
        {
            // Unless blocking is on, pings behave exactly as the test platform's.
            if (!BlockPings) return await inner.PingAsync(probe, cancellationToken);
            // Only the first blocked ping completes Blocked; TrySetResult makes every later call a
            // no-op.
            Blocked.TrySetResult();
            // This delay ends only through the token, as a cancellation exception that the engine
            // sees from this ping.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return null;
        }

        /// <summary>
        /// Every other platform call passes straight to the test platform.
        /// </summary>
        public Task<PlatformConfiguration?> ReadConfigurationAsync(bool includeWirelessDetails, CancellationToken cancellationToken) =>
            inner.ReadConfigurationAsync(includeWirelessDetails, cancellationToken);
        public RouteDecision? FindRoute(IPAddress destination, int? interfaceIndex) => inner.FindRoute(destination, interfaceIndex);
        public NeighborEntry FindNeighbor(IPAddress address, int interfaceIndex) => inner.FindNeighbor(address, interfaceIndex);
        public InterfaceCounters? ReadCounters(int interfaceIndex) => inner.ReadCounters(interfaceIndex);
        public Task<ProbeReply?> ConnectAsync(TcpProbe probe, CancellationToken cancellationToken) => inner.ConnectAsync(probe, cancellationToken);
        public Task<DnsReply?> QueryDnsAsync(DnsProbe probe, CancellationToken cancellationToken) => inner.QueryDnsAsync(probe, cancellationToken);
        public Task<ProxyReply?> ResolveProxyAsync(Uri url, CancellationToken cancellationToken) => inner.ResolveProxyAsync(url, cancellationToken);
        public Task<HttpReply?> SendHttpAsync(HttpProbe probe, CancellationToken cancellationToken) => inner.SendHttpAsync(probe, cancellationToken);
        public Task<LoadReply?> TransferAsync(LoadProbe probe, IProgress<long>? progress, CancellationToken cancellationToken) =>
            inner.TransferAsync(probe, progress, cancellationToken);
    }

    /// <summary>One thread that runs what is posted to it in order, as the window's dispatcher does.</summary>
    private sealed class UiThread : SynchronizationContext
    {
        /// <summary>
        /// Callbacks posted to this context, drained in order by the single thread started in Run.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

        public static Task Run(Func<Task> body)
        {
            // Completed from the worker thread once the pump stops; asynchronous continuations
            // keep the caller off that thread.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var context = new UiThread();
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(context);
                // The body runs on this thread up to its first await, and each later continuation
                // comes back through Post onto the queue.
                var task = body();
                // The loop below keeps this thread busy, so the queue is closed from a pool thread
                // when the body's task ends.
                task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
                // Runs each posted callback in order on this thread until CompleteAdding ends the
                // enumeration.
                foreach (var (callback, state) in context._queue.GetConsumingEnumerable()) callback(state);
                // The body's own exceptions are passed on unwrapped, so a failed assertion
                // surfaces as itself.
                if (task.Exception is { } failure) done.SetException(failure.InnerExceptions);
                else done.SetResult();
            });
            thread.Start();
            return done.Task;
        }

        /// <summary>
        /// Returning this makes copies of the context post onto the same queue and thread.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Anything posted after the test ended, such as a message's clearing timer, is dropped.</summary>
        public override void Post(SendOrPostCallback d, object? state)
        {
            // Once the queue is closed, Add throws InvalidOperationException, which is swallowed
            // to drop the late post.
            try { _queue.Add((d, state)); }
            catch (InvalidOperationException) { }
        }
    }
}
