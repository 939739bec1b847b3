/*
 * Parses the command line and serves one invocation through an injected engine: it lists the
 * adapters, describes the probes, or runs a diagnosis. Results go to the output writer, while
 * notes, prompts, progress and errors go to the error writer. RunAsync settles parse errors, help
 * and version before it builds a Run, which holds the options and streams for the rest of the
 * call. Diagnose resolves the adapter, has the engine describe what it will contact, gets consent
 * for the loaded test when asked, and then diagnoses. A ProgressWriter shows progress only on an
 * interactive, non-JSON error stream. Every path ends in an exit code: 0, 2, 3, 4, 5, 6, 7 or 130.
 */
using System.Globalization;
using NetDoctor.Contracts;
using NetDoctor.Core;

namespace NetDoctor.Cli;

internal static class NetDoctorApp
{
    internal const string ToolName = "netdoctor";
    internal const string LoadPrompt = "Start the loaded-latency test? [y/N] ";

    /// <summary>Runs one invocation: parse the arguments, then list the adapters, describe the probes or diagnose.</summary>
    internal static async Task<int> RunAsync(IReadOnlyList<string> args, TextWriter output, TextWriter error, TextReader input,
        bool inputIsInteractive, bool errorIsInteractive, Func<INetDoctorEngine> createEngine, string version,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(createEngine);

        // Parse returns null and sets parseError on bad arguments. Nothing goes to the output
        // writer in that case, so even a --json caller gets only the stderr usage lines and exit
        // code 2.
        var options = CommandLine.Parse(args, out var parseError);
        if (options is null)
        {
            await error.WriteLineAsync($"{ToolName}: {parseError}");
            await error.WriteLineAsync($"Usage: {ToolName} [diagnose|gaming|adapters|probes [diagnose|gaming]] [options]");
            await error.WriteLineAsync($"Run '{ToolName} --help' for details.");
            return ExitCodes.Usage;
        }

        // Help is checked before version, so giving both flags prints only the help.
        if (options.ShowHelp)
        {
            await output.WriteLineAsync(HelpText.Full(version));
            return ExitCodes.Success;
        }
        if (options.ShowVersion)
        {
            await output.WriteLineAsync($"{ToolName} {version}");
            return ExitCodes.Success;
        }

        var run = new Run(options, output, error, input, inputIsInteractive, errorIsInteractive, version);
        // The engine is created only after help and version are handled, so those two paths never
        // construct one.
        var engine = createEngine();
        try
        {
            // The discard arm sends every command other than Adapters and Probes to Diagnose.
            return options.Command switch
            {
                Command.Adapters => await run.Adapters(engine, cancellationToken),
                Command.Probes => await run.Probes(engine, cancellationToken),
                _ => await run.Diagnose(engine, cancellationToken),
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await error.WriteLineAsync($"{ToolName}: cancelled before the diagnosis started; nothing was sent and nothing was changed.");
            return ExitCodes.Cancelled;
        }
    }

    /// <summary>Which exit code a finished diagnosis deserves, by the verdict and the facts behind it.</summary>
    internal static int ExitCodeFor(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Completion is checked before the verdict, so a cancelled or unfinished report gets 130
        // or 3 whatever its outcome. A finished report maps Healthy to 0, Failing to 5 and
        // Degraded to 6, and any other outcome falls to 7.
        return report.Completion switch
        {
            DiagnosticCompletion.Cancelled => ExitCodes.Cancelled,
            DiagnosticCompletion.NotStarted or DiagnosticCompletion.AdapterChanged => ExitCodes.CouldNotStart,
            _ => report.Verdict.Outcome switch
            {
                VerdictOutcome.Healthy => ExitCodes.Success,
                VerdictOutcome.Failing => ExitCodes.Failing,
                VerdictOutcome.Degraded => ExitCodes.Degraded,
                _ => ExitCodes.Inconclusive,
            },
        };
    }

    /// <summary>The adapters one --adapter value names: an exact identifier wins, then an interface index (a
    /// number), then a name (case-insensitive) shared by several adapters.</summary>
    internal static IReadOnlyList<NetworkAdapter> MatchAdapters(IReadOnlyList<NetworkAdapter> adapters, string wanted)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        ArgumentNullException.ThrowIfNull(wanted);

        // Trim strips every leading and trailing brace on both sides of the comparison, so
        // "{abc}", "abc" and "{{abc}}" all match an id stored as "abc" or "{abc}".
        var bracedIdentifier = wanted.Trim('{', '}');
        var byIdentifier = adapters
            .Where(a => string.Equals(a.Id.Trim('{', '}'), bracedIdentifier, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (byIdentifier.Count > 0)
        {
            return byIdentifier;
        }

        // NumberStyles.None accepts digits only, so "-1", " 7" and values too large for int fail
        // to parse. Such input goes straight to name matching, as does a number that matches no
        // interface index.
        if (int.TryParse(wanted, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            var byIndex = adapters.Where(a => a.InterfaceIndex == index).ToList();
            if (byIndex.Count > 0)
            {
                return byIndex;
            }
        }

        // This may return none, one or several adapters; SelectAdapter decides what each count
        // means.
        return adapters.Where(a => string.Equals(a.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Holds one invocation's options and streams so the command methods and their failure
    /// reporting share them without passing them around.
    /// </summary>
    private sealed class Run
    {
        private CommandLineOptions _options;
        private TextWriter _output;
        private TextWriter _error;
        private TextReader _input;
        private bool _inputIsInteractive;
        private bool _errorIsInteractive;
        private string _version;
        /// <summary>
        /// _human renders results on the output writer, while _notes renders contacts and load
        /// disclosures on the error writer, keeping those notes off stdout.
        /// </summary>
        private readonly HumanRenderer _human;
        private readonly HumanRenderer _notes;

        public Run(CommandLineOptions options, TextWriter output, TextWriter error, TextReader input, bool inputIsInteractive,
            bool errorIsInteractive, string version)
        {
            _options = options;
            _output = output;
            _error = error;
            _input = input;
            _inputIsInteractive = inputIsInteractive;
            _errorIsInteractive = errorIsInteractive;
            _version = version;
            _human = new HumanRenderer(_output, _options.Verbose);
            _notes = new HumanRenderer(_error, _options.Verbose);
        }

        /// <summary>
        /// This lowercases the enum name, so Command.Adapters becomes "adapters" in the envelope.
        /// </summary>
        private string CommandName => _options.Command.ToString().ToLowerInvariant();

        /// <summary>
        /// Every JSON line has the same envelope shape; callers fill result, error or, for an
        /// unfinished diagnosis, both.
        /// </summary>
        private string Envelope(object? result, JsonError? jsonError) =>
            NetDoctorJson.Serialize(new JsonEnvelope(1, ToolName, _version, CommandName, result, jsonError));

        /// <summary>Report a run that could not be started: a stderr line (plus the envelope when --json was asked for).</summary>
        private async Task<int> Fail(int exitCode, string code, string message, IEnumerable<string>? details = null)
        {
            // Under --json the error goes out as an envelope with a null result, and the message
            // still goes to stderr in both modes.
            if (_options.Json)
            {
                await _output.WriteLineAsync(Envelope(null, new JsonError(code, message)));
            }
            await _error.WriteLineAsync($"{ToolName}: {message}");
            // A null details argument is treated as an empty sequence, so only the message line is
            // written.
            foreach (var detail in details ?? [])
            {
                await _error.WriteLineAsync(detail);
            }
            return exitCode;
        }

        /// <summary>One structured result: a single JSON line, or the plain-text rendering.</summary>
        private async Task Write(object result, Action render)
        {
            // In JSON mode the render callback is never invoked, so no plain text mixes into the
            // JSON line.
            if (_options.Json)
            {
                await _output.WriteLineAsync(Envelope(result, null));
                return;
            }
            render();
        }

        internal async Task<int> Adapters(INetDoctorEngine engine, CancellationToken cancellationToken)
        {
            var inventory = await engine.GetInventoryAsync(cancellationToken);
            await Write(inventory, () => _human.Adapters(inventory));
            return ExitCodes.Success;
        }

        internal async Task<int> Probes(INetDoctorEngine engine, CancellationToken cancellationToken)
        {
            var (adapter, failure) = await SelectAdapter(engine, cancellationToken);
            if (adapter is null)
            {
                return failure;
            }
            // The second ToRequest argument is the slot Diagnose fills with the load confirmation.
            // Here it is always true, and the call only describes the probes.
            var disclosure = await engine.DescribeProbesAsync(_options.ToRequest(adapter, true), cancellationToken);
            await Write(disclosure, () => _human.Probes(disclosure));
            // A disclosure that reports a problem is still written, but it turns the exit code to
            // 3.
            return disclosure.Problem is null ? ExitCodes.Success : ExitCodes.CouldNotStart;
        }

        internal async Task<int> Diagnose(INetDoctorEngine engine, CancellationToken cancellationToken)
        {
            var (adapter, failure) = await SelectAdapter(engine, cancellationToken);
            if (adapter is null)
            {
                return failure;
            }

            var loadConfirmed = false;
            // The describe step is skipped only for a JSON run without --loaded. Human runs always
            // show the contacts first, and a loaded run always needs the load disclosure for
            // consent.
            if (!_options.Json || _options.Loaded)
            {
                var first = await engine.DescribeProbesAsync(_options.ToRequest(adapter, _options.Loaded), cancellationToken);
                if (first.Problem is { } cannot)
                {
                    // A problem found while describing stops the run with exit code 3 before
                    // DiagnoseAsync is ever called.
                    return await Fail(ExitCodes.CouldNotStart, "notStarted", cannot);
                }

                if (!_options.Json)
                {
                    _notes.Contacts(first);
                }

                if (_options.Loaded)
                {
                    // ConfirmLoad returns null on consent and an exit code otherwise. The code is
                    // returned as it is, so a declined test never reaches DiagnoseAsync.
                    if (await ConfirmLoad(first.Load, cancellationToken) is { } declined)
                    {
                        return declined;
                    }
                    loadConfirmed = true;
                }
            }

            // loadConfirmed is true only after ConfirmLoad returned null; without --loaded it
            // stays false.
            var request = _options.ToRequest(adapter, loadConfirmed);
            DiagnosticReport report;
            // Progress lines are written only to an interactive error stream and never in JSON
            // mode, so redirected logs and JSON consumers get no tallies.
            var progress = _errorIsInteractive && !_options.Json ? new ProgressWriter(_error) : null;
            try
            {
                report = await engine.DiagnoseAsync(request, progress, cancellationToken);
            }
            finally
            {
                // Closing in finally means progress events that arrive after DiagnoseAsync returns
                // or throws are dropped instead of printed after the result.
                progress?.Close();
            }
            if (progress is not null)
            {
                // A blank line separates the progress block from the report or messages that
                // follow.
                await _error.WriteLineAsync();
            }

            var exitCode = ExitCodeFor(report);
            if (report.Completion is DiagnosticCompletion.NotStarted or DiagnosticCompletion.AdapterChanged)
            {
                // Everything learned before the failure stays in the result — JSON carries it, human output renders it.
                var detail = report.CompletionDetail ?? "The diagnosis could not start.";
                // Under JSON the envelope carries both the partial report and the error, so a
                // consumer sees what was measured and why the run stopped.
                if (_options.Json)
                {
                    await _output.WriteLineAsync(Envelope(report, new JsonError("notStarted", detail)));
                }
                else
                {
                    _human.Report(report);
                }
                // The detail is escaped and capped at 1000 characters before it reaches stderr;
                // ExitCodeFor has already chosen 3 for this completion.
                await _error.WriteLineAsync($"{ToolName}: {DisplayText.Escape(detail, 1000)}");
                return exitCode;
            }

            // A cancelled report is still written in full, and only then does the cancellation
            // note follow on stderr.
            await Write(report, () => _human.Report(report));
            if (report.Completion == DiagnosticCompletion.Cancelled)
            {
                await _error.WriteLineAsync($"{ToolName}: cancelled; the report shows what was measured before. Nothing was changed.");
            }
            return exitCode;
        }

        /// <summary>Resolves --adapter. Every failure is reported (stderr and, under --json, the JSON envelope) with an
        /// exit code; on success the returned code is 0 and a selection exists.</summary>
        private async Task<(AdapterSelection? Selection, int ExitCode)> SelectAdapter(INetDoctorEngine engine, CancellationToken cancellationToken)
        {
            // Without --adapter, the inventory is never read and the engine chooses the adapter
            // itself.
            var wanted = _options.Adapter;
            if (wanted is null)
            {
                return (AdapterSelection.Automatic, ExitCodes.Success);
            }

            var inventory = await engine.GetInventoryAsync(cancellationToken);
            var matches = MatchAdapters(inventory.Adapters, wanted);
            // The user's text is escaped and capped at 80 characters before it is echoed in any
            // message.
            var shown = DisplayText.Escape(wanted, 80);
            switch (matches.Count)
            {
                case 1:
                    return (AdapterSelection.ForAdapter(matches[0].Id), ExitCodes.Success);
                case 0:
                    // A miss lists every adapter on the computer; an ambiguous value lists only
                    // the adapters it matched.
                    var notFound = await Fail(ExitCodes.CouldNotStart, "adapterNotFound",
                        $"No adapter has the name, interface index or identifier '{shown}'. Nothing was sent.", Candidates("Adapters on this computer:", inventory.Adapters));
                    return (null, notFound);
                default:
                    var ambiguous = await Fail(ExitCodes.CouldNotStart, "adapterAmbiguous",
                        $"'{shown}' matches {matches.Count} adapters; name one by its interface index or identifier. Nothing was sent.",
                        Candidates("Matching adapters:", matches));
                    return (null, ambiguous);
            }
        }

        /// <summary>Shows the disclosure, then asks for confirmation unless --yes was given. Returns an exit code when
        /// the diagnosis must not proceed (confirmation declined, or no terminal to confirm on), otherwise null.</summary>
        private async Task<int?> ConfirmLoad(LoadDisclosure? load, CancellationToken cancellationToken)
        {
            // Without a disclosure there is nothing to consent to, so the run stops with exit code
            // 3.
            if (load is null)
            {
                return await Fail(ExitCodes.CouldNotStart, "notStarted", "The loaded-latency test could not be described, so it was not started. Nothing was sent.");
            }
            // The disclosure is shown in every case except JSON with --yes. A JSON run that still
            // has to prompt shows it on stderr first.
            if (!_options.Json || !_options.Yes)
            {
                _notes.Load(load);
            }
            if (_options.Yes)
            {
                return null;
            }
            // With redirected input and no --yes, the run fails with exit code 4 instead of
            // blocking on a read nobody can answer.
            if (!_inputIsInteractive)
            {
                return await Fail(ExitCodes.Refused, "loadNotConfirmed", "The loaded-latency test needs your confirmation, and no one can answer here (input is redirected); add --yes to start it. Nothing was sent.");
            }
            // The prompt has no newline and is flushed, so it appears before the read blocks.
            await _error.WriteAsync(LoadPrompt);
            await _error.FlushAsync(cancellationToken);
            var answer = await _input.ReadLineAsync(cancellationToken);
            // This turns a cancellation during the prompt into an OperationCanceledException,
            // which RunAsync reports as exit code 130.
            cancellationToken.ThrowIfCancellationRequested();
            // End of input (null) and any answer other than y or yes declines. The answer is
            // trimmed and compared case-insensitively, so " Yes " accepts and "yep" declines.
            if (answer?.Trim().ToUpperInvariant() is not ("Y" or "YES"))
            {
                return await Fail(ExitCodes.Refused, "loadNotConfirmed", "The loaded-latency test was not confirmed, so no diagnosis ran. Nothing was sent.");
            }
            return null;
        }

        private static IEnumerable<string> Candidates(string heading, IReadOnlyList<NetworkAdapter> adapters)
        {
            // An empty adapter list yields a single explanatory line instead of the heading and an
            // empty table.
            if (adapters.Count == 0)
            {
                yield return "No network adapter was found.";
                yield break;
            }
            yield return heading;
            yield return "  index  name                            identifier";
            foreach (var adapter in adapters)
            {
                // The index is right-aligned in 5 columns and the name is padded to 30. Names are
                // escaped up to 60 characters, so a long name pushes the identifier column right.
                yield return string.Create(CultureInfo.InvariantCulture,
                    $"  {adapter.InterfaceIndex,5}  {DisplayText.Escape(adapter.Name, 60),-30}  {DisplayText.Escape(adapter.Id, 80)}");
            }
        }
    }
}

/// <summary>One line of progress per stage and a slow tally while sampling, on the error stream. Thread-safe; once closed,
/// nothing more is written (so no obsolete notice appears after an abandoned run).</summary>
internal sealed class ProgressWriter(TextWriter error) : IProgress<DiagnosticProgress>
{
    /// <summary>
    /// The followed target prints a line every 10 samples.
    /// </summary>
    private const int SamplesPerLine = 10;
    /// <summary>
    /// Load tallies print a line each time another 10,000,000 bytes are crossed.
    /// </summary>
    private const long BytesPerLine = 10_000_000;
    /// <summary>
    /// One lock guards every field, because the engine may report from several threads at once.
    /// </summary>
    private readonly Lock _lock = new();
    private bool _closed;
    private string? _sampledTarget;
    private SamplingPhase? _sampledPhase;
    private SamplingPhase? _loadPhase;
    private long _loadReported;

    public void Report(DiagnosticProgress value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (_lock)
        {
            if (_closed)
            {
                return;
            }
            var line = LineFor(value);
            if (line is not null)
            {
                error.WriteLine(line);
            }
        }
    }

    internal void Close()
    {
        lock (_lock)
        {
            _closed = true;
        }
    }

    private string? LineFor(DiagnosticProgress value)
    {
        switch (value.Kind)
        {
            case DiagnosticProgressKind.StageStarted:
                // Math.Min keeps the counter within range. With 2 of 17 stages done it shows
                // [3/17], and a start reported after all 17 are done shows [17/17] rather than
                // [18/17].
                return $"  [{Math.Min(value.CompletedStages + 1, value.TotalStages)}/{value.TotalStages}] {Describe(value.Stage)}...";
            case DiagnosticProgressKind.Sample when value.Sample is { } sample:
                // Samplers run concurrently: follow the first target reported in each phase, every tenth sample and the last.
                if (_sampledPhase != sample.Phase)
                {
                    // A new phase switches the tally to whichever target reports first in it.
                    _sampledPhase = sample.Phase;
                    _sampledTarget = sample.TargetLabel;
                }
                // Samples from other targets are dropped. The followed target prints when Taken is
                // a multiple of 10 or equals Planned, so with 25 planned the lines show 10/25,
                // 20/25 and 25/25.
                if (sample.TargetLabel != _sampledTarget || (sample.Taken % SamplesPerLine != 0 && sample.Taken != sample.Planned))
                {
                    return null;
                }
                return $"        sampling {DisplayText.Escape(sample.TargetLabel, 60)}: {sample.Taken}/{sample.Planned}";
            // Load events without a byte count fall to the default arm and print nothing.
            case DiagnosticProgressKind.LoadTransfer when value.Sample is { BytesTransferred: { } bytes } transfer:
                // A new phase starts its own tally.
                if (_loadPhase != transfer.Phase)
                {
                    _loadPhase = transfer.Phase;
                    // Resetting the tally on a phase change lets a new phase print from its first
                    // 10,000,000 bytes, even if its count restarts lower.
                    _loadReported = 0;
                }
                if (bytes - _loadReported < BytesPerLine)
                {
                    return null;
                }
                // The tally is rounded down to a whole step. At 23,500,000 bytes it records
                // 20,000,000, so the next line waits for 30,000,000, and a single jump of several
                // steps prints only once.
                _loadReported = bytes - bytes % BytesPerLine;
                return $"        transferred {Format.Bytes(bytes)} with {DisplayText.Escape(transfer.TargetLabel, 60)}";
            default:
                return null;
        }
    }

    /// <summary>
    /// A stage without a description here prints its enum name.
    /// </summary>
    private static string Describe(DiagnosticStage stage) => stage switch
    {
        DiagnosticStage.Adapters => "Reading the network adapters",
        DiagnosticStage.Path => "Finding the route to the internet",
        DiagnosticStage.Addressing => "Checking addresses and DHCP",
        DiagnosticStage.Gateway => "Checking the default gateway",
        DiagnosticStage.Dns => "Checking name resolution (DNS)",
        DiagnosticStage.ControlDns => "Comparing with control DNS resolvers if needed",
        DiagnosticStage.InternetConnectivity => "Reaching the internet by IP address",
        DiagnosticStage.Proxy => "Reading the proxy settings",
        DiagnosticStage.Web => "Checking web access",
        DiagnosticStage.CaptivePortal => "Looking for a sign-in page (captive portal)",
        DiagnosticStage.Wireless => "Reading the Wi-Fi link",
        DiagnosticStage.IdleLatency => "Sampling latency",
        DiagnosticStage.Stability => "Analysing stability",
        DiagnosticStage.AdapterComparison => "Comparing adapters",
        DiagnosticStage.UserEndpoint => "Measuring the endpoint you named",
        DiagnosticStage.LoadedLatency => "Measuring latency under load",
        DiagnosticStage.Analysis => "Drawing conclusions",
        _ => stage.ToString(),
    };
}
