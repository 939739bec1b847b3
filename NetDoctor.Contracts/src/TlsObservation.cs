/*
 * Immutable record of a secure connection's certificate problems and issuer.
 */
namespace NetDoctor.Contracts;

public sealed record TlsObservation
{
    public IReadOnlyList<CertificateProblem> CertificateProblems { get; init; } = Array.Empty<CertificateProblem>();
    public string? Issuer { get; init; }
}
