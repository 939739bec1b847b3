namespace NetDoctor.Contracts;

/// <summary>
/// One network operation the tool itself performed, recorded before its outcome is known. Presenting
/// these is how the CLI keeps its trust promise: the same list is printed before not-yet-run probes
/// and shown in full after a run.
/// </summary>
public sealed record ProbeActivity
{
    /// <summary>Which probe this operation belongs to.</summary>
    public required ProbeKind Kind { get; init; }

    /// <summary>Whether the operation addressed the resolved path or an independent destination.</summary>
    public required ProbeScope Scope { get; init; }

    /// <summary>The literal address contacted. May differ from the user-requested target if it was resolved first.</summary>
    public required string Target { get; init; }

    /// <summary>The destination port for transport probes, when one applies.</summary>
    public int? Port { get; init; }

    /// <summary>The foreground executable invoked, when the operation is a subprocess.</summary>
    public string? Operator { get; init; }

    /// <summary>A stable reason string suitable for explaining why the operation was run.</summary>
    public required string Purpose { get; init; }

    /// <summary>The number of probe exchanges this entry stands for.</summary>
    public required int Count { get; init; }

    /// <summary>
    /// An estimate of the network bytes this operation sends, computed from the actual datagram sizes
    /// and attempt counts. It is an estimate only; nothing reads interface byte counters.
    /// </summary>
    public required long ApproximateBytes { get; init; }
}
