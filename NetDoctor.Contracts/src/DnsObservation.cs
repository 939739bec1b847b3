/*
 * Immutable record of one name-resolution query: the resolver and server asked, the name and
 * record type, the path, outcome, answers and timing.
 */
namespace NetDoctor.Contracts;

public sealed record DnsObservation
{
    public required string Id { get; init; }
    public required DnsResolverKind Resolver { get; init; }
    public string? Server { get; init; }
    public required string ServerSource { get; init; }
    public required string QueryName { get; init; }
    public required DnsRecordType RecordType { get; init; }
    public required ProbePath Path { get; init; }
    public required DnsOutcome Outcome { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a record built without answers never holds null here.
    /// </summary>
    public IReadOnlyList<string> Answers { get; init; } = Array.Empty<string>();
    public bool? MatchesExpected { get; init; }
    public double? ElapsedMs { get; init; }
    public required string Detail { get; init; }
}
