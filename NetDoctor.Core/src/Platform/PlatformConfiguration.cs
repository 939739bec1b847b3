/*
 * Holds configuration read from the operating system as an immutable record. Required members must
 * be set when it is created. DnsPolicies and Limitations default to empty arrays, so consumers can
 * enumerate them without null checks.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

/// <summary>
/// Operating-system configuration that is read rather than observed by active probing: the
/// adapters and routes the kernel reports, the OS name-resolution policy, and the system proxy.
///
/// Kept as data with no per-platform type, so the layered resolver, the outage graph, and the
/// privacy export all handle configuration from any operating system the same way.
/// </summary>
/// <param name="CapturedUtc">When this was read.</param>
/// <param name="Adapters">Network interfaces with their addresses and DNS servers.</param>
/// <param name="Routes">The routing table, default route included.</param>
/// <param name="DnsPolicies">OS resolver policy rules — empty means the OS ignores any.</param>
/// <param name="Proxy">The configured system proxy.</param>
/// <param name="Limitations">Things that were neither readable nor safe to read.</param>
public sealed record PlatformConfiguration
{
    public required DateTimeOffset CapturedUtc { get; init; }

    public required IReadOnlyList<AdapterFacts> Adapters { get; init; }

    public required IReadOnlyList<RouteFacts> Routes { get; init; }

    /// <summary>
    /// Left unset, it is the empty array, the same value as an OS that reports no policy rules.
    /// </summary>
    public IReadOnlyList<DnsPolicyRule> DnsPolicies { get; init; } = Array.Empty<DnsPolicyRule>();

    /// <summary>
    /// Required, unlike the two lists, so every instance carries a ProxyConfiguration value.
    /// </summary>
    public required ProxyConfiguration Proxy { get; init; }

    /// <summary>
    /// Defaults to empty, which reads as nothing having been left unread.
    /// </summary>
    public IReadOnlyList<string> Limitations { get; init; } = Array.Empty<string>();
}
