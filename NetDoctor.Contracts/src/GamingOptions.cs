namespace NetDoctor.Contracts;

/// <summary>
/// Configures Gaming mode endpoint measurement and optional loaded-latency testing.
/// </summary>
public sealed record GamingOptions
{
    /// <summary>
    /// Gets the complete multi-second jitter sampling duration.
    /// </summary>
    public TimeSpan SamplingDuration { get; init; } = NetDoctorLimits.DefaultSamplingDuration;

    /// <summary>
    /// Gets the delay between jitter samples.
    /// </summary>
    public TimeSpan SampleInterval { get; init; } = NetDoctorLimits.DefaultSampleInterval;

    /// <summary>
    /// Gets a user-selected TCP endpoint; built-in defaults are used when it is null.
    /// </summary>
    public UserEndpoint? Endpoint { get; init; }

    /// <summary>
    /// Gets optional loaded-latency behavior.
    /// </summary>
    public LoadedLatencyOptions? LoadedLatency { get; init; }
}

/// <summary>
/// Identifies a user-selected endpoint.
/// </summary>
/// <param name="Host">Gets the IP address or hostname.</param>
public sealed record UserEndpoint(string Host)
{
    /// <summary>
    /// Gets an optional TCP port.
    /// </summary>
    public int? Port { get; init; }
}

/// <summary>
/// Enables and bounds upload/download loaded-latency testing. Transfer URLs are never supplied implicitly.
/// </summary>
public sealed record LoadedLatencyOptions
{
    /// <summary>
    /// Gets a value indicating whether the user explicitly selected the test.
    /// </summary>
    public required bool UserInitiated { get; init; }

    /// <summary>
    /// Gets the traffic direction.
    /// </summary>
    public LoadDirection Direction { get; init; }

    /// <summary>
    /// Gets the maximum transfer duration.
    /// </summary>
    public TimeSpan MaxDuration { get; init; } = NetDoctorLimits.DefaultLoadDuration;

    /// <summary>
    /// Gets the maximum bytes in a direction.
    /// </summary>
    public long MaxBytes { get; init; } = NetDoctorLimits.DefaultLoadBytes;

    /// <summary>
    /// Gets the explicit HTTPS download URL for download, or both/none.
    /// </summary>
    public string? DownloadUrl { get; init; }

    /// <summary>
    /// Gets the explicit HTTPS upload URL for upload, or both/none.
    /// </summary>
    public string? UploadUrl { get; init; }
}
