/*
 * Runs one network diagnosis and builds its report, and it can also return just the adapter
 * inventory or the probe plan. DiagnoseAsync normalizes the request and hands it to RunAsync on
 * the thread pool. RunAsync reads the configuration, builds the inventory, and checks the bound
 * adapter if one was requested. It then runs the scenario's stage list in order against one shared
 * DiagnosticRun, which collects tests, evidence, facts, limitations and findings. The analyzers
 * turn that state into a verdict, which is adjusted for cancellation or the time limit. RunAsync
 * then assembles the report, with duplicate findings merged and scenario limitations appended.
 */
using System.Collections.Concurrent;
using NetDoctor.Contracts;
using NetDoctor.Core.Analysis;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Platform;
using NetDoctor.Core.Stages;

namespace NetDoctor.Core.Engine;

/// <summary>
/// Runs a diagnosis: reads the network configuration, probes connectivity
/// step by step (DNS, control DNS, internet, web, proxy, captive portal) and
/// turns what was observed into a verdict.
/// </summary>
public sealed class NetDoctorEngine : INetDoctorEngine
{
    private readonly INetworkPlatform _platform;

    /// <summary>
    /// A null platform fails here at construction, so every later method can use _platform without
    /// checking it.
    /// </summary>
    public NetDoctorEngine(INetworkPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(platform);
        _platform = platform;
    }

    public async Task<NetworkInventory> GetInventoryAsync(
        CancellationToken cancellationToken = default)
    {
        // The platform read is started through Task.Run, so it begins on the thread pool and not
        // on the caller's context. If the token is already cancelled, Task.Run returns a cancelled
        // task without calling the platform. The inventory view always skips wireless details.
        var configuration = await Task.Run(() =>
            _platform.ReadConfigurationAsync(includeWirelessDetails: false, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        return InventoryBuilder.Build(configuration ?? throw new InvalidOperationException("Windows returned no network configuration"));
    }

    /// <summary>
    /// Inventory plus an explicit list of the probes a diagnosis would run for
    /// this request, in order, without running any of them.
    /// </summary>
    public Task<ProbeDisclosure> DescribeProbesAsync(
        DiagnosticRequest request,
        CancellationToken cancellationToken = default)
    {
        // Normalization runs on the calling thread before any task is created. Only the planner
        // call is moved to the thread pool.
        var normalized = RequestNormalizer.Normalize(request);
        return Task.Run(
            () => ProbePlanner.DescribeAsync(_platform, normalized, cancellationToken),
            cancellationToken);
    }

    public Task<DiagnosticReport> DiagnoseAsync(
        DiagnosticRequest request,
        IProgress<DiagnosticProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // RunAsync dereferences TimeLimit with the null-forgiving operator, so it depends on the
        // normalized request carrying a value there.
        var normalized = RequestNormalizer.Normalize(request);
        return Task.Run(
            () => RunAsync(normalized, progress, cancellationToken),
            // The caller's token is folded in inside RunAsync together with the
            // time limit, so cancellation can interrupt at the earliest possible
            // point instead of only between stages.
            CancellationToken.None);
    }

    /// <summary>
    /// Returns the ordered stages for a scenario. The gaming scenario and the general scenario
    /// share the adapter, path, addressing, gateway and internet definitions built first. Each
    /// entry pairs a stage delegate with the test ids and titles it is expected to record. The
    /// stage loop compares those ids with the results actually written, so they must match the ids
    /// each stage adds to run.Tests. A mismatched id would get a second Interrupted or Inconclusive
    /// row.
    /// </summary>
    private static StageDefinition[] Stages(DiagnosticScenario scenario)
    {
        var adapters = new StageDefinition(
            DiagnosticStage.Adapters,
            ConfigurationStages.Adapters,
            new[] { ("adapters", "Network adapters") });
        var path = new StageDefinition(
            DiagnosticStage.Path,
            ConfigurationStages.Path,
            new[] { ("path", "Route to the internet") });
        var addressing = new StageDefinition(
            DiagnosticStage.Addressing,
            ConfigurationStages.Addressing,
            new[] { ("addressing", "Address configuration and DHCP") });
        var gateway = new StageDefinition(
            DiagnosticStage.Gateway,
            NetworkStages.Gateway,
            new[] { ("gateway", "Default gateway") });
        var internet = new StageDefinition(
            DiagnosticStage.InternetConnectivity,
            NetworkStages.Internet,
            new[] { ("internet.ip", "Internet by IP address") });

        // The gaming list keeps name resolution but passes true to NetworkStages.Dns and declares
        // only dns.system. It leaves out control DNS, proxy, web and captive portal, and adds the
        // Wi-Fi, latency, stability, comparison, endpoint and loaded-latency stages.
        if (scenario == DiagnosticScenario.Gaming)
        {
            return new[]
            {
                adapters,
                path,
                addressing,
                gateway,
                new StageDefinition(
                    DiagnosticStage.Dns,
                    run => NetworkStages.Dns(run, true),
                    new[] { ("dns.system", "Name resolution (Windows resolver)") }),
                internet,
                new StageDefinition(
                    DiagnosticStage.Wireless,
                    GamingStages.Wireless,
                    new[] { ("wifi", "Wi-Fi link") }),
                new StageDefinition(
                    DiagnosticStage.IdleLatency,
                    GamingStages.IdleSampling,
                    new[] { ("latency.idle", "Idle latency, jitter and loss") }),
                new StageDefinition(
                    DiagnosticStage.Stability,
                    GamingStages.Stability,
                    new[] { ("latency.stability", "Stability over the sampling window") }),
                new StageDefinition(
                    DiagnosticStage.AdapterComparison,
                    GamingStages.AdapterComparison,
                    new[] { ("latency.adapters", "Ethernet and Wi-Fi comparison") }),
                new StageDefinition(
                    DiagnosticStage.UserEndpoint,
                    GamingStages.UserEndpoint,
                    new[] { ("latency.endpoint", "Your endpoint") }),
                new StageDefinition(
                    DiagnosticStage.LoadedLatency,
                    GamingStages.Loaded,
                    new[] { ("latency.loaded", "Latency under load") }),
            };
        }

        // The general list declares both DNS test ids, because the DNS call here passes false.
        return new[]
        {
            adapters,
            path,
            addressing,
            gateway,
            new StageDefinition(
                DiagnosticStage.Dns,
                run => NetworkStages.Dns(run, false),
                new[]
                {
                    ("dns.system", "Name resolution (Windows resolver)"),
                    ("dns.servers", "Configured DNS servers"),
                }),
            new StageDefinition(
                DiagnosticStage.ControlDns,
                NetworkStages.ControlDns,
                new[] { ("dns.control", "Control DNS comparison") }),
            internet,
            new StageDefinition(
                DiagnosticStage.Proxy,
                NetworkStages.Proxy,
                new[] { ("proxy", "Proxy settings") }),
            new StageDefinition(
                DiagnosticStage.Web,
                NetworkStages.Web,
                new[]
                {
                    ("web.http", "Web access (HTTP)"),
                    ("web.https", "Secure web access (HTTPS)"),
                }),
            new StageDefinition(
                DiagnosticStage.CaptivePortal,
                NetworkStages.CaptivePortal,
                new[] { ("captivePortal", "Captive portal") }),
        };
    }

    private async Task<DiagnosticReport> RunAsync(
        DiagnosticRequest request,
        IProgress<DiagnosticProgress>? progress,
        CancellationToken cancellationToken)
    {
        // All timing goes through the platform clock: the start and finish stamps, the time limit
        // and the per-stage durations.
        var clock = _platform.Clock;
        var runStartedUtc = clock.UtcNow;
        var stages = Stages(request.Scenario);

        // A time limit stops the run even when no cancellation was requested,
        // so automation cannot hang here. Stopping happens at the earliest safe
        // point; the partial report is labelled incomplete and keeps everything
        // measured so far.
        using var deadline = clock.CreateTimeoutSource(request.TimeLimit!.Value);

        // Caller cancellation is checked first. If both the caller's token and the deadline have
        // fired, the run is reported as Cancelled, not TimedOut.
        DiagnosticCompletion CompletionKind() =>
            cancellationToken.IsCancellationRequested
                ? DiagnosticCompletion.Cancelled
                : deadline.IsCancellationRequested
                    ? DiagnosticCompletion.TimedOut
                    : DiagnosticCompletion.Completed;

        // A combined source so the stage loop stops at the time limit without
        // discarding the cancellation cause.
        using var effective = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, deadline.Token);
        // The total counts every stage plus one for the Finish step reported at the end. Stages
        // see only the linked token, so the time limit and the caller's cancellation reach them
        // the same way.
        var run = new DiagnosticRun(request, _platform, progress, stages.Length + 1, effective.Token);

        PlatformConfiguration configuration;
        try
        {
            // Configuration reading gets the linked token, so the time limit also applies before
            // any stage starts.
            configuration = await _platform.ReadConfigurationAsync(
                request.IncludeWirelessDetails, effective.Token).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Windows returned no network configuration");
        }
        catch (OperationCanceledException) when (effective.IsCancellationRequested)
        {
            // The inventory is passed as null because none exists yet. An
            // OperationCanceledException thrown while neither token is cancelled matches neither
            // filter and propagates out of RunAsync.
            return NotStarted(
                request, runStartedUtc, clock.UtcNow, CompletionKind(), null,
                "The diagnosis was stopped while the network configuration was being read.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No usable configuration, nothing reliable to probe; say so
            // plainly instead of surfacing a raw failure from a probe layer.
            return NotStarted(
                request,
                runStartedUtc,
                clock.UtcNow,
                DiagnosticCompletion.NotStarted,
                null,
                "The network configuration could not be read ("
                + DisplayText.Escape(ex.GetType().Name, 80) + ": "
                + DisplayText.Escape(ex.Message, 200)
                + "). Nothing was probed.");
        }

        // The inventory is set here, before any later return. That is why the report can use
        // run.Inventory with the null-forgiving operator.
        run.Inventory = InventoryBuilder.Build(configuration);
        // Inventory limitations are copied first, so they lead the report's limitation list ahead
        // of anything added by the stages.
        run.Limitations.AddRange(run.Inventory.Limitations);

        // Resolved before any probe runs: a diagnosis bound to an adapter that
        // is gone by the time it starts cannot run, and saying so is better
        // than bottoming out later inside a probe as a route failure.
        var adapterId = request.Adapter.AdapterId;
        // Without an adapter id nothing is bound and BoundAdapter stays null. Ids are compared
        // ordinal and case-insensitive, so an id differing only in letter case still matches.
        if (adapterId is not null)
        {
            run.BoundAdapter = run.Inventory.Adapters.FirstOrDefault(
                a => string.Equals(a.Id, adapterId, StringComparison.OrdinalIgnoreCase));
            if (run.BoundAdapter is null)
            {
                // This report includes the inventory just read, so the caller can pick a current
                // adapter from it.
                return NotStarted(
                    request,
                    runStartedUtc,
                    clock.UtcNow,
                    DiagnosticCompletion.AdapterChanged,
                    run.Inventory,
                    "No adapter with the identifier "
                    + DisplayText.Escape(adapterId, 80)
                    + " exists now; it may have been removed or renamed. Nothing was probed.");
            }
        }

        // The loop never breaks. Once cancellation or the time limit fires, every remaining stage
        // still passes through and records Skipped results, so each declared test appears in the
        // report.
        foreach (var stage in stages)
        {
            if (effective.IsCancellationRequested)
            {
                // The interruption text begins with "Not run: the diagnosis". The unfinishedAreas
                // filter after the loop matches on that prefix, so the two must keep the same
                // wording.
                run.Facts.NotRun.Add(stage.Stage);
                var interruption = CompletionKind() == DiagnosticCompletion.Cancelled
                    ? "Not run: the diagnosis was cancelled before this test."
                    : "Not run: the diagnosis reached its time limit before this test.";
                foreach (var (id, title) in stage.Tests)
                {
                    run.Tests.Add(NetworkStages.Skipped(id, stage.Stage, title, interruption));
                }
                continue;
            }

            run.Report(new DiagnosticProgress
            {
                Kind = DiagnosticProgressKind.StageStarted,
                Stage = stage.Stage,
                CompletedStages = run.CompletedStages,
                TotalStages = run.TotalStages,
            });
            // Marks where this stage's results start in run.Tests. The interruption filters, the
            // duration loop and the progress status all look only at entries from here on.
            var before = run.Tests.Count;
            var stopwatch = clock.GetTimestamp();
            try
            {
                await stage.Run(run).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (effective.IsCancellationRequested)
            {
                run.Facts.Interrupted.Add(stage.Stage);
                var interruption = CompletionKind() == DiagnosticCompletion.Cancelled
                    ? "cancelled" : "stopped by the time limit";
                foreach (var (id, title) in stage.Tests.Where(t => run.Tests.Skip(before).All(r => r.Id != t.Id)))
                {
                    run.Tests.Add(new TestResult
                    {
                        Id = id,
                        Stage = stage.Stage,
                        Title = title,
                        Status = TestStatus.Interrupted,
                        Summary = "Interrupted: the diagnosis was " + interruption
                            + " while this test ran. Its partial observations are kept.",
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A bug or unexpected failure in this stage must not destroy
                // observations gathered so far: the rest of the run continues
                // and the report is labelled so the gap is visible.
                run.Facts.Interrupted.Add(stage.Stage);
                // Exception name and message are passed through DisplayText.Escape with length
                // caps of 80 and 160 before being put into report text.
                var reason = DisplayText.Escape(ex.GetType().Name, 80) + ": "
                    + DisplayText.Escape(ex.Message, 160);
                run.Limitations.Add(
                    $"The {stage.Stage} stage could not complete because of an unexpected error"
                    + $" ({reason}); its tests are marked inconclusive.");
                foreach (var (id, title) in stage.Tests.Where(t => run.Tests.Skip(before).All(r => r.Id != t.Id)))
                {
                    run.Tests.Add(new TestResult
                    {
                        Id = id,
                        Stage = stage.Stage,
                        Title = title,
                        Status = TestStatus.Inconclusive,
                        Summary = "Could not complete because of an unexpected error (" + reason
                            + "). Its partial observations are kept.",
                    });
                }
            }

            // The stage time is rounded to whole milliseconds. Skipped and NotPermitted results never
            // receive it, and results that already carry a duration keep their own value.
            var stageMs = Math.Round(clock.GetElapsedTime(stopwatch).TotalMilliseconds, 0);
            for (var i = before; i < run.Tests.Count; i++)
            {
                // Tests that finished before the stage ended (for example the
                // build-up failures that explain a dependent outcome) keep
                // their own measurement; only the rest get the stage's time.
                if (run.Tests[i].DurationMs is null
                    && run.Tests[i].Status is not (TestStatus.Skipped or TestStatus.NotPermitted))
                {
                    run.Tests[i] = run.Tests[i] with { DurationMs = stageMs };
                }
            }

            // The count goes up even for a stage that was interrupted or failed, so progress
            // always advances by one per stage.
            run.CompletedStages++;
            run.Report(new DiagnosticProgress
            {
                Kind = DiagnosticProgressKind.StageCompleted,
                Stage = stage.Stage,
                CompletedStages = run.CompletedStages,
                TotalStages = run.TotalStages,
                Status = run.Tests.Count > before ? run.Tests[before].Status : null,
            });
        }

        // Completion is fixed here, before analysis. A cancellation arriving during analysis does
        // not change the report's label.
        var completion = CompletionKind();
        // The Finish step takes the extra slot reserved in TotalStages, so progress ends with
        // CompletedStages equal to TotalStages.
        run.Report(new DiagnosticProgress
        {
            Kind = DiagnosticProgressKind.StageStarted,
            Stage = DiagnosticStage.Analysis,
            CompletedStages = run.CompletedStages,
            TotalStages = run.TotalStages,
        });
        // Order matters here. Findings are added before the general verdict is decided. The gaming
        // analyzer refines that verdict. ForCompletion then applies the completion kind last, so
        // an incomplete run is always marked incomplete.
        GeneralAnalyzer.AddFindings(run);
        var verdict = GeneralAnalyzer.Decide(run);
        if (request.Scenario == DiagnosticScenario.Gaming)
        {
            verdict = GamingAnalyzer.Analyze(run, verdict);
        }

        // Unfinished areas are the titles of Interrupted tests plus those of Skipped tests whose
        // summary carries the run-interruption prefix. Tests a stage skipped for its own reasons
        // are therefore not counted.
        var unfinishedAreas = run.Tests
            .Where(t => t.Status == TestStatus.Interrupted
                        || (t.Status == TestStatus.Skipped &&
                            t.Summary.StartsWith("Not run: the diagnosis", StringComparison.Ordinal)))
            .Select(t => t.Title)
            .ToArray();
        verdict = VerdictBuilder.ForCompletion(verdict, completion, unfinishedAreas);

        run.CompletedStages++;
        run.Report(new DiagnosticProgress
        {
            Kind = DiagnosticProgressKind.StageCompleted,
            Stage = DiagnosticStage.Analysis,
            CompletedStages = run.CompletedStages,
            TotalStages = run.TotalStages,
        });

        // CompletionDetail stays null for a Completed run. Only Cancelled and TimedOut runs
        // explain that the report is partial.
        return new DiagnosticReport
        {
            ContractVersion = 1,
            Request = RequestNormalizer.ForReport(request),
            Completion = completion,
            CompletionDetail = completion switch
            {
                DiagnosticCompletion.Cancelled =>
                    "The diagnosis was cancelled; the report contains what was measured before.",
                DiagnosticCompletion.TimedOut =>
                    $"The diagnosis reached its time limit of {Text.Seconds(request.TimeLimit!.Value)};"
                    + " the report contains what was measured before.",
                _ => null,
            },
            StartedUtc = runStartedUtc,
            FinishedUtc = clock.UtcNow,
            Inventory = run.Inventory!,
            Paths = run.Paths,
            Tests = run.Tests,
            Evidence = new DiagnosticEvidence
            {
                Reachability = run.Reachability,
                Neighbors = run.Neighbors,
                Dns = run.Dns,
                Http = run.Http,
                ProxyResolutions = run.ProxyResolutions,
                Latency = run.Latency,
                Load = run.Load,
                Traffic = run.Traffic,
                Changes = run.Changes,
                Clock = run.ClockObservation,
            },
            Findings = MergeFindings(run.Findings),
            Verdict = verdict,
            Gaming = request.Scenario == DiagnosticScenario.Gaming ? GamingSummary(run) : null,
            ProbesSent = run.Ledger(),
            Limitations = Limitations(run),
        };
    }

    /// <summary>
    /// Findings the same analysis produced on several evidence rows are shown
    /// once, ordered worst first; the observations they rest on are merged.
    /// </summary>
    private static List<Finding> MergeFindings(IEnumerable<Finding> findings)
    {
        // A linear search per finding keeps the first occurrence of each code, with its severity
        // and text. Later duplicates add only their evidence ids, de-duplicated by ordinal
        // comparison and kept in first-seen order. For example, findings with evidence ids [e1]
        // and [e1, e2] under the same code become one finding with [e1, e2].
        var merged = new List<Finding>();
        foreach (var finding in findings)
        {
            var existing = merged.FindIndex(f => f.Code == finding.Code);
            if (existing < 0)
            {
                merged.Add(finding);
            }
            else
            {
                merged[existing] = merged[existing] with
                {
                    EvidenceIds = merged[existing].EvidenceIds
                        .Concat(finding.EvidenceIds).Distinct(StringComparer.Ordinal).ToList(),
                };
            }
        }
        // OrderByDescending is a stable sort, so findings of equal severity keep the order in
        // which they were first produced.
        return merged.OrderByDescending(f => f.Severity).ToList();
    }

    /// <summary>
    /// Builds the gaming summary from the facts the gaming stages recorded. Values that were never
    /// measured come through as null, and ThroughVpn is false when there is no primary plan.
    /// </summary>
    private static GamingSummary GamingSummary(DiagnosticRun run)
    {
        var gaming = run.Facts.Gaming;
        var adapter = GamingStages.PhysicalAdapter(run);
        return new GamingSummary
        {
            Gateway = gaming.IdleGateway?.Stats,
            Internet = GamingStages.BestReference(gaming.IdleReferences)?.Stats,
            UserEndpoint = gaming.IdleUser?.Stats,
            LoadedLatencyIncreaseMs = GamingStages.LoadedIncrease(gaming),
            MeasuredOver = adapter?.Kind,
            ThroughVpn = run.PrimaryPlan?.ThroughVpn ?? false,
            SamplingSeconds = run.Request.Gaming.SamplingDuration.TotalSeconds,
        };
    }

    private static List<string> Limitations(DiagnosticRun run)
    {
        // Works on a copy of the run's list, so the notes appended here do not change
        // run.Limitations. They always follow the run's own entries.
        var limitations = new List<string>(run.Limitations);
        if (run.Facts.Dns.SystemTested)
        {
            limitations.Add(
                "Which DNS server the Windows resolver used for each query is chosen by Windows" +
                " and is not observable; direct queries to each configured server show how each" +
                " one behaves.");
        }

        // This note is added whenever an adapter was bound. It does not check whether the Windows
        // resolver was actually tested.
        if (run.BoundAdapter is not null)
        {
            limitations.Add(
                "The Windows resolver cannot be bound to an adapter, so its results are system-wide" +
                " even though the other probes were bound to the selected adapter.");
        }

        // This note is added whenever run.PublicAllowed is false.
        if (!run.PublicAllowed)
        {
            limitations.Add(
                "Public endpoints were not contacted, so the internet connection itself was not tested.");
        }

        if (run.Request.Scenario == DiagnosticScenario.Gaming)
        {
            limitations.Add(
                "Latency is measured with ICMP echo requests or TCP connection set-up. Games" +
                " mostly use UDP, which networks can treat differently.");
            limitations.Add(
                "The reference endpoints are public anycast servers near you, not game servers;" +
                " latency to a game server also depends on its distance and route.");
            limitations.Add(
                "A short sampling window cannot show problems that happen only occasionally.");
        }

        return limitations;
    }

    /// <summary>
    /// Builds the report for a run that stopped before any stage ran. It has no tests, evidence or
    /// findings, an Inconclusive verdict with low confidence, and the detail text repeated as the
    /// verdict's explanation.
    /// </summary>
    private static DiagnosticReport NotStarted(
        DiagnosticRequest request,
        DateTimeOffset started,
        DateTimeOffset finished,
        DiagnosticCompletion completion,
        NetworkInventory? inventory,
        string detail)
    {
        return new DiagnosticReport
        {
            ContractVersion = 1,
            Request = RequestNormalizer.ForReport(request),
            Completion = completion,
            CompletionDetail = detail,
            StartedUtc = started,
            FinishedUtc = finished,
            Inventory = inventory,
            Verdict = VerdictBuilder.Verdict(
                VerdictOutcome.Inconclusive,
                VerdictKind.Incomplete,
                ProblemArea.Unknown,
                Confidence.Low,
                "The diagnosis could not start.",
                detail,
                findings: Array.Empty<string>(),
                alternatives: Array.Empty<string>(),
                nextSteps: completion != DiagnosticCompletion.AdapterChanged
                    ? new[] { "Run the diagnosis again." }
                    : new[] { "Choose an adapter from the current list and run the diagnosis again." }),
        };
    }

    /// <summary>
    /// Tests lists the ids and titles used to fill in Skipped, Interrupted or Inconclusive results
    /// when the Run delegate does not record them itself.
    /// </summary>
    private sealed record StageDefinition(
        DiagnosticStage Stage,
        Func<DiagnosticRun, Task> Run,
        (string Id, string Title)[] Tests);
}
