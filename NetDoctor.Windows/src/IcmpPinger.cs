/*
 * Sends one ICMP echo to an IPv4 or IPv6 host through the IP Helper API and turns the native
 * result into a ReachabilityOutcome, with a round-trip time on success or detail text on failure.
 * PingAsync remaps the target, picks a source address when the probe is bound to an adapter,
 * clamps the timeout, and runs the blocking Send on its own thread. Send opens a handle for the
 * target's family, times the native call with Stopwatch, and always closes the handle. Classify
 * and Describe map the same status codes to an outcome and a message.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Windows.Interop;

namespace NetDoctor.Windows;

internal static class IcmpPinger
{
    private const int PayloadSize = 32;
    private const int ReplyBufferSize = 512;

    private const uint IpSuccess = 0;
    private const uint IpReqTimedOut = 11010;
    private const int ErrorNetworkUnreachable = 1231;
    private const int ErrorHostUnreachable = 1232;
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidParameter = 87;

    public static async Task<ProbeReply?> PingAsync(
        PingProbe probe, Func<IPAddress, int, IPAddress?> sourceFor, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // IPv4-mapped IPv6 targets are pinged as plain IPv4.
        var target = probe.Target.IsIPv4MappedToIPv6 ? probe.Target.MapToIPv4() : probe.Target;

        IPAddress? source = null;
        if (probe.Binding is { } binding)
        {
            // A chosen source is used only when its family matches the target after remapping;
            // otherwise sourceFor is asked for an address on the bound interface, and a null
            // answer ends the probe as NoRoute before anything is sent.
            source = binding.SourceAddress is { } chosen && chosen.AddressFamily == target.AddressFamily
                ? chosen
                : sourceFor(target, binding.InterfaceIndex);
            if (source is null)
            {
                return new ProbeReply(ReachabilityOutcome.NoRoute, null, "the selected adapter has no address to send from");
            }
        }

        // Clamps to 50–60 000 ms: a 10 ms probe waits 50 ms, and a two-minute probe waits 60 000
        // ms.
        var timeout = (uint)Math.Clamp(probe.Timeout.TotalMilliseconds, 50, 60_000);
        // The native call runs on a dedicated thread and ignores the token. If cancellation ends
        // the wait below, the call still runs until its own timeout and then closes its handle.
        var worker = Task.Factory.StartNew(
            () => Send(target, source, timeout),
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        Background.Observe(worker);
        return await worker.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static unsafe ProbeReply Send(IPAddress target, IPAddress? source, uint timeout)
    {
        var ipv6 = target.AddressFamily == AddressFamily.InterNetworkV6;
        var handle = ipv6 ? IpHelper.Icmp6CreateFile() : IpHelper.IcmpCreateFile();
        // Both zero and -1 mean the handle could not be created, and the last error is read
        // straight after the failed call.
        if (handle == IntPtr.Zero || handle == IntPtr.Subtract(IntPtr.Zero, 1))
        {
            return new ProbeReply(ReachabilityOutcome.Error, null, $"ICMP could not be opened (error {Marshal.GetLastPInvokeError()})");
        }

        try
        {
            var payload = stackalloc byte[PayloadSize];
            var reply = stackalloc byte[ReplyBufferSize];
            for (var i = 0; i < PayloadSize; i++)
            {
                // Fills the payload with the letters a through w, repeating, so byte 23 is 'a'
                // again.
                payload[i] = (byte)('a' + (i % 23));
            }

            uint count;
            long started, ended;
            if (ipv6)
            {
                var sourceV6 = SockaddrIn6.From(source);
                var targetV6 = SockaddrIn6.From(target);
                started = Stopwatch.GetTimestamp();
                count = IpHelper.Icmp6SendEcho2(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    &sourceV6, &targetV6, payload, PayloadSize, IntPtr.Zero, reply, ReplyBufferSize, timeout);
                ended = Stopwatch.GetTimestamp();
            }
            else
            {
                var sourceV4 = source is null ? 0u : BitConverter.ToUInt32(source.GetAddressBytes());
                var targetV4 = BitConverter.ToUInt32(target.GetAddressBytes());
                started = Stopwatch.GetTimestamp();
                count = IpHelper.IcmpSendEcho2Ex(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    sourceV4, targetV4, payload, PayloadSize, IntPtr.Zero, reply, ReplyBufferSize, timeout);
                ended = Stopwatch.GetTimestamp();
            }

            // A zero reply count means the send failed, so the last error becomes the status.
            // Otherwise the status is read from the reply buffer at an offset that differs between
            // the IPv6 and IPv4 reply layouts.
            var status = count > 0
                ? (uint)(ipv6 ? *(int*)(reply + 28) : *(int*)(reply + 4))
                : (uint)Marshal.GetLastPInvokeError();
            // The time is measured around the native call, not read from the reply, and is rounded
            // to three decimals on success: 12.34567 ms becomes 12.346.
            var rtt = Stopwatch.GetElapsedTime(started, ended).TotalMilliseconds;

            if (status != IpSuccess || count <= 0)
            {
                var outcome = Classify(status);
                var detail = Describe(status);
                return new ProbeReply(outcome, null, detail);
            }
            return new ProbeReply(ReachabilityOutcome.Reached, Math.Round(rtt, 3), null);
        }
        finally
        {
            IpHelper.IcmpCloseHandle(handle);
        }
    }

    /// <summary>
    /// IpReqTimedOut gives NoReply, ErrorNetworkUnreachable gives NoRoute and ErrorAccessDenied
    /// gives BlockedLocally. Any status not listed falls to Error.
    /// </summary>
    internal static ReachabilityOutcome Classify(uint status) => status switch
    {
        IpReqTimedOut => ReachabilityOutcome.NoReply,
        11002 or 11003 or 11004 or 11005 or 11018 or 11040 => ReachabilityOutcome.Unreachable,
        11013 or 11041 => ReachabilityOutcome.Unreachable, // time to live expired in transit
        ErrorInvalidParameter or ErrorNetworkUnreachable or 11012 /* no route */ => ReachabilityOutcome.NoRoute,
        ErrorHostUnreachable => ReachabilityOutcome.Unreachable,
        ErrorAccessDenied => ReachabilityOutcome.BlockedLocally, // blocked by our own firewall
        _ => ReachabilityOutcome.Error,
    };

    /// <summary>
    /// Returns null for a timeout, because the outcome already says it. An unlisted status is shown
    /// by its number, so 42 gives "ICMP status 42".
    /// </summary>
    private static string? Describe(uint status) => status switch
    {
        IpReqTimedOut => null,
        11002 => "destination network unreachable",
        11003 => "destination host unreachable",
        11004 => "destination prohibited or protocol unreachable",
        11005 => "destination port unreachable",
        11012 => "no route",
        11013 or 11041 => "time to live expired in transit",
        11018 => "bad destination",
        11040 => "destination unreachable",
        ErrorNetworkUnreachable => "the network is unreachable from this computer",
        ErrorHostUnreachable => "the host is unreachable",
        ErrorAccessDenied => "blocked by this computer",
        ErrorInvalidParameter => "no usable source address",
        _ => $"ICMP status {status}",
    };
}
