/*
 * Serves every time and delay request from TimeProvider.System through one shared Instance; the
 * private constructor stops other copies being made.
 */
namespace NetDoctor.Core.Platform;

/// <summary>
/// The real clock. Deliberately the only place that reads wall or monotonic time, so that every
/// test can substitute a deterministic <see cref="IDiagnosticClock"/> instead.
/// </summary>
public sealed class SystemDiagnosticClock : IDiagnosticClock
{
    public static SystemDiagnosticClock Instance { get; } = new();

    private SystemDiagnosticClock()
    {
    }

    public DateTimeOffset UtcNow => TimeProvider.System.GetUtcNow();

    public long GetTimestamp() => TimeProvider.System.GetTimestamp();

    public TimeSpan GetElapsedTime(long startingTimestamp) =>
        TimeProvider.System.GetElapsedTime(startingTimestamp);

    /// <summary>
    /// A zero or negative delay returns a completed task, so no timer starts and the token is not
    /// checked.
    /// </summary>
    public Task Delay(TimeSpan delay, CancellationToken cancellationToken) =>
        delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, cancellationToken);

    /// <summary>
    /// Each call makes a new source that cancels itself after the delay; the caller owns it.
    /// </summary>
    public CancellationTokenSource CreateTimeoutSource(TimeSpan delay) => new(delay);
}
