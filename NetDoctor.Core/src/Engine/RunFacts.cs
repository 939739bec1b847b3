/*
 * Collects a run's findings in get-only collections. Each is created once and then filled in place
 * as stages finish, so every reader holds the same instances for the whole run. Ran combines the
 * two stage sets into one answer.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Engine;

/// <summary>
/// The observations of this run, held apart from the report being built from them: gateway
/// facts, per-endpoint measurements, the DNS and proxy evidence, web probe results, and which
/// stages the user interrupted. A stage that ended early records nothing, so "not observed"
/// and "observed OK" are two different answers.
/// </summary>
internal sealed class RunFacts
{
    public List<GatewayFact> Gateways { get; } = [];

    public List<InternetFact> Internet { get; } = [];

    public DnsFacts Dns { get; } = new();

    public ProxyFacts Proxy { get; } = new();

    public List<WebResult> Web { get; } = [];

    public List<string> WebWithheld { get; } = [];

    public GamingFacts Gaming { get; } = new();

    /// <summary>
    /// A stage can sit in both Interrupted and NotRun. Ran is false either way, so callers cannot
    /// tell the two cases apart through it.
    /// </summary>
    public HashSet<DiagnosticStage> Interrupted { get; } = [];

    /// <summary>
    /// A stage the request left out of the run ("skipped", a different word from
    /// "not observed").
    /// </summary>
    public HashSet<DiagnosticStage> NotRun { get; } = [];

    // A stage counts as run only when it was neither interrupted nor left out.
    public bool Ran(DiagnosticStage stage) => !Interrupted.Contains(stage) && !NotRun.Contains(stage);
}
