/*
 * DiagnosticRequest gathers what one run should do: the scenario, the adapter every probe leaves
 * through, the probe policy, gaming options, an optional time limit and the wireless-detail
 * opt-in. Every property has a default, so a bare new DiagnosticRequest() asks for the automatic
 * scenario over Windows' own routing, with default-constructed ProbePolicy and GamingOptions, no
 * time limit and no wireless details. AdapterSelection supplies the adapter part: the shared
 * Automatic instance leaves AdapterId null, and ForAdapter is the factory that sets an id after
 * rejecting a blank one. Both types are records, so callers derive variants with the with
 * expression and compare them by value rather than by reference.
 */
namespace NetDoctor.Contracts;

/// <summary>
/// The user's choice of spending. Entirely additive over <see cref="DiagnosticRequest"/>: the default
/// is the sensible set and reproduces the pre-policy behavior, so callers that do not care change
/// nothing.
/// </summary>
/// <remarks>
/// There is no quiet switch, deliberately. Passive observation is performed silently, but only after
/// a notice is shown as an ordinary stage — "suppressing the notice" would be a trust-eroding
/// feature dressed as a convenience.
/// </remarks>
public sealed record DiagnosticRequest
{
    /// <summary>What to optimize for; selects the plan and the explanation.</summary>
    public DiagnosticScenario Scenario { get; init; } = DiagnosticScenario.General;

    /// <summary>Which interface every probe leaves through.</summary>
    public AdapterSelection Adapter { get; init; } = AdapterSelection.Automatic;

    /// <summary>Declared probe destinations, rates, and retry budgets.</summary>
    public ProbePolicy Probes { get; init; } = new();

    /// <summary>Gaming-scenario behavior. Ignored for other scenarios.</summary>
    public GamingOptions Gaming { get; init; } = new();

    /// <summary>
    /// A wall-clock ceiling for the whole run. On elapse the run stops dispatching new probe work,
    /// abandons in-flight work cooperatively, lets the composers finish from whatever was recorded, and
    /// renders a truthful, bounded report with a <c>run_stopped</c> reason. <c>null</c> preserves the
    /// existing historical behavior of probing until the policy's own sample counts are exhausted.
    /// A consumer that wants a bounded automated run sets this; the renderer and exit path are unchanged.
    /// </summary>
    public TimeSpan? TimeLimit { get; init; }

    /// <summary>
    /// Surface wireless link details (security, raw SSID/BSSID, band/channel) only when the consumer
    /// genuinely needs them. Default <see langword="false"/> on every scenario: the collector keeps the
    /// wireless APIs' native types and reads no network identifiers, and the privacy allow-list
    /// rejects anyway, so the default produces no link details for the renderer to name. A
    /// name-free automatic/troubleshooting consumer runs with the default or omits the field
    /// explicitly; a definitively role-named adapter still surfaces as an evidence gap so a first
    /// public result is never silently unrelated to the diagnosed itinerary.
    /// </summary>
    public bool IncludeWirelessDetails { get; init; }
}

/// <summary>
/// Which interface every probe leaves through, and what to do when that cannot be established.
/// </summary>
/// <remarks>
/// <para>
/// Automatic trusts Windows' own routing decision. A default route already present on the machine is
/// evidence of activity Windows chose to allow, so Automatic never opens a VPN client or retries with
/// elevated rights. That conservatism is what makes the tool safe to point at a stranger's machine.
/// </para>
/// <para>
/// Explicit adapter selection is the qualifying exception, and it is deliberately narrow: it never
/// elevates, it affords a bounded diagnostic route convergence when cleanup has a
/// measured basis, and a genuine permission refusal is a signed typed reason, not a security bypass. It
/// exists because a user can have two simultaneously documented defaults, for example Ethernet with no
/// internet access plus a Wi-Fi tethering phone with a working cellular plan — and
/// diagnosing the machine they actually need to use must be selectable without an anonymous diagnostic
/// target creating, changing, or deleting a VPN tunnel.
/// </para>
/// </remarks>
public sealed record AdapterSelection
{
    /// <summary>Windows routing chooses, with declared route-less synthetic targets for library-level internet scenarios.</summary>
    public static AdapterSelection Automatic { get; } = new();

    /// <summary>
    /// The adapter chosen by a prior full run's <c>adapter_ref</c> answer (<c>Evidence.SelectionToken</c>).
    /// Fresh from the last run, not hand-authored; never survives a reboot or hardware change.
    /// </summary>
    public string? AdapterId { get; init; }

    /// <summary>
    /// Builds an explicit selection. Because records compare by value, ForAdapter("x") equals every
    /// other selection whose AdapterId is "x", and any selection whose AdapterId is null equals
    /// Automatic, even one that was not obtained through that property.
    /// </summary>
    public static AdapterSelection ForAdapter(string adapterId)
    {
        // Throws ArgumentNullException for a null id and ArgumentException for an empty or
        // whitespace-only id such as "  ". Every selection this factory returns therefore carries
        // a non-blank AdapterId and is never mistaken for Automatic.
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterId);
        // The id is stored exactly as given, with no trimming or case change, so " eth0 " keeps
        // its spaces and does not equal a selection built from "eth0".
        return new() { AdapterId = adapterId };
    }
}
