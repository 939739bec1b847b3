/*
 * Immutable record of one web check on a URL, with the proxy choice, path, outcome and optional
 * status code, redirect host, TLS details and timing.
 */
namespace NetDoctor.Contracts;

public sealed record HttpObservation
{
    public required string Id { get; init; }
    public required HttpCheckPurpose Purpose { get; init; }
    public required string Url { get; init; }
    public required string Operator { get; init; }
    public required ProxyMode ProxyMode { get; init; }
    /// <summary>
    /// Nullable whatever ProxyMode says; the record enforces no rule tying the two.
    /// </summary>
    public string? ProxyUsed { get; init; }
    public required ProbePath Path { get; init; }
    public required HttpOutcome Outcome { get; init; }
    public int? StatusCode { get; init; }
    public string? RedirectHost { get; init; }
    public TlsObservation? Tls { get; init; }
    public double? ElapsedMs { get; init; }
    public required string Detail { get; init; }
}
