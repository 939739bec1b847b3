namespace NetDoctor.Contracts;

/// <summary>
/// Controls network resources selected by individual probes without changing adapter or system state.
/// </summary>
public sealed record ProbePolicy
{
    /// <summary>
    /// Gets a value indicating whether probes may target addresses off the local link and adapter subnets.
    /// </summary>
    public bool AllowPublicEndpoints { get; init; } = true;

    /// <summary>
    /// Gets the captive-portal control DNS resolution policy.
    /// </summary>
    public ControlDnsMode ControlDns { get; init; }

    /// <summary>
    /// Gets a value indicating whether active checks may select non-primary relevant adapters by sending from them directly.
    /// User-facing capture filters such as hotspot containment are evaluated after collection.
    /// </summary>
    public bool AllowAlternateAdapters { get; init; } = true;
}
