/*
 * Records that carry one web request from the app to the host and its reply back. The probe is
 * built from a target, a proxy mode and a timeout, then refined through init-only properties. The
 * reply is filled in one object initializer that must set Failure.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

/// <summary>A request the host makes on the app's behalf.</summary>
public sealed record HttpProbe(Uri Url, ProxyMode ProxyMode, TimeSpan Timeout)
{
    /// <summary>
    /// Left unset, it holds the default value of ProbeBinding.
    /// </summary>
    public ProbeBinding? Binding { get; init; }

    /// <summary>Which address family the connection should use. Null: let the resolver choose.</summary>
    public IpFamily? Family { get; init; }

    /// <summary>
    /// Has no initializer, so it is null unless the caller sets it.
    /// </summary>
    public IReadOnlyList<int>? TunnelInterfaces { get; init; }

    /// <summary>Whether the automatic proxy settings are used.</summary>
    public bool AutomaticProxy { get; init; } = true;

    /// <summary>How many bytes of the body to keep.</summary>
    public int MaxBodyBytes { get; init; } = 512;
}

/// <summary>What came back from a request.</summary>
public sealed record HttpReply
{
    /// <summary>
    /// Required, so no reply can be built without stating its failure value.
    /// </summary>
    public required HttpFailure Failure { get; init; }

    public int? StatusCode { get; init; }

    public string? Location { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so readers need no null check.
    /// </summary>
    public string BodyPrefix { get; init; } = "";

    /// <summary>The trust failures reported for the server's certificate.</summary>
    public IReadOnlyList<CertificateProblem> CertificateProblems { get; init; } = [];

    /// <summary>Who issued the server's certificate.</summary>
    public string? CertificateIssuer { get; init; }

    /// <summary>When the peer said it was.</summary>
    public DateTimeOffset? ServerDate { get; init; }

    /// <summary>The proxy the request was sent through, if any.</summary>
    public string? ProxyUsed { get; init; }

    /// <summary>The request's elapsed time in milliseconds.</summary>
    public double? ElapsedMs { get; init; }

    public string? Error { get; init; }

    /// <summary>A response came back but the caller declined it.</summary>
    public bool Withheld { get; init; }

    public bool ProxyCredentialsOffered { get; init; }

    public bool ProxyTrusted { get; init; }
}
