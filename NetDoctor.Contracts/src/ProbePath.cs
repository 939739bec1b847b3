namespace NetDoctor.Contracts;

/// <summary>
/// Binds a measurement to the same interface and source that produced its observation.
/// </summary>
public sealed record ProbePath
{
    /// <summary>
    /// Gets the adapter and selected source.
    /// </summary>
    public required PathBinding Binding { get; init; }

    /// <summary>
    /// Gets the adapter identifier.
    /// </summary>
    public string? AdapterId { get; init; }

    /// <summary>
    /// Gets the adapter name.
    /// </summary>
    public string? AdapterName { get; init; }

    /// <summary>
    /// Gets the selected source address.
    /// </summary>
    public string? SourceAddress { get; init; }

    /// <summary>
    /// Gets the first-hop address used to reach the destination.
    /// </summary>
    public string? NextHop { get; init; }
}
