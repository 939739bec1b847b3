/*
 * Immutable record of which proxies one web address resolved to.
 */
namespace NetDoctor.Contracts;

public sealed record ProxyResolutionObservation
{
    public required string Id { get; init; }
    public required string Url { get; init; }
    public required ProxyResolutionOutcome Outcome { get; init; }
    /// <summary>
    /// Empty rather than null when not set.
    /// </summary>
    public IReadOnlyList<string> Proxies { get; init; } = Array.Empty<string>();
    public required string Detail { get; init; }
}
