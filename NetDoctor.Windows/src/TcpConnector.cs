/*
 * Runs one TCP connect to the probe target and turns the result into a ProbeReply. The socket is
 * bound through SocketBinding first; a binding failure becomes NoRoute before any traffic is sent.
 * The timeout starts only after setup, so the connect alone is timed. A timeout yields NoReply,
 * while the caller's own cancellation propagates; socket errors are mapped by Classify.
 */
namespace NetDoctor.Windows;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;

/// <summary>
/// One bounded TCP attempt, bound to its interface and race-free.
/// </summary>
internal static class TcpConnector
{
    public static async Task<ProbeReply?> ConnectAsync(TcpProbe probe, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = probe.Target.Address.IsIPv4MappedToIPv6
            ? new IPEndPoint(probe.Target.Address.MapToIPv4(), probe.Target.Port)
            : probe.Target;

        using var socket = new Socket(target.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true,
        };

        // Linked to the caller's token so the probe timeout and the caller's cancellation both
        // stop the connect, told apart in the catch filters below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            SocketBinding.Apply(socket, probe.Binding, probe.Binding?.SourceAddress);
        }
        catch (SocketException failure)
        {
            return new ProbeReply(
                ReachabilityOutcome.NoRoute,
                Error: $"the probe could not be bound to the selected adapter ({failure.SocketErrorCode})");
        }
        SocketBinding.SingleSyn(socket, probe.Timeout);

        timeout.CancelAfter(probe.Timeout);
        var started = Stopwatch.GetTimestamp();

        try
        {
            await socket.ConnectAsync(target, timeout.Token).ConfigureAwait(false);
            var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return new ProbeReply(ReachabilityOutcome.Reached, Math.Round(elapsed, 3));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ProbeReply(ReachabilityOutcome.NoReply);
        }
        catch (SocketException failure)
        {
            var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // Classify keeps the elapsed time only for Refused, since a refusal is a timed answer
            // from the target; for example, 12.34567 ms becomes 12.346.
            return Classify(failure.SocketErrorCode, elapsed);
        }
    }

    /// <remarks>
    /// <see cref="ReachabilityOutcome.Refused"/> is reported as an outcome; what it <i>means</i>
    /// is decided elsewhere.
    /// </remarks>
    internal static ProbeReply Classify(SocketError error, double elapsedMs) => error switch
    {
        SocketError.ConnectionRefused => new ProbeReply(
            ReachabilityOutcome.Refused,
            Math.Round(elapsedMs, 3)),
        SocketError.TimedOut => new ProbeReply(ReachabilityOutcome.NoReply),
        SocketError.AddressNotAvailable or SocketError.NetworkUnreachable =>
            new ProbeReply(ReachabilityOutcome.NoRoute, Error: "no route from this computer"),
        SocketError.HostUnreachable => new ProbeReply(ReachabilityOutcome.Unreachable, Error: "host unreachable"),
        SocketError.AccessDenied => new ProbeReply(
            ReachabilityOutcome.BlockedLocally,
            Error: "blocked by this computer"),
        _ => new ProbeReply(ReachabilityOutcome.Error, Error: error.ToString()),
    };
}
