/*
 * Prepares a probe socket before it connects. Apply pins the socket to the chosen interface and,
 * when the family matches, binds the source address. SingleSyn then sets the initial
 * retransmission timeout from the probe timeout and limits SYN retries, ignoring transports that
 * refuse. Apply may throw and leave the caller to decide, while SingleSyn never throws a
 * SocketException.
 */
namespace NetDoctor.Windows;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetDoctor.Core.Platform;

/// <summary>
/// Binds a probe's sockets to the interface under test.
/// </summary>
/// <remarks>
/// The unicast interface option keeps the probe on the chosen adapter, so the system cannot
/// send it out through the default-route interface instead.
/// </remarks>
internal static class SocketBinding
{
    private const int UnicastInterface = 31;
    private const int TcpInitialRto = unchecked((int)0x98000011);
    private const byte NoSynRetransmissions = 254;

    /// <summary>
    /// Binds the socket to the probe's interface and, where the family matches, to the source.
    /// </summary>
    public static void Apply(Socket socket, ProbeBinding? binding, IPAddress? source)
    {
        if (binding is null)
        {
            return;
        }

        if (socket.AddressFamily == AddressFamily.InterNetwork)
        {
            // For IPv4 the option takes the interface index in network byte order, whereas IPv6
            // takes it in host order, hence the two branches.
            socket.SetSocketOption(
                SocketOptionLevel.IP, (SocketOptionName)UnicastInterface, IPAddress.HostToNetworkOrder(binding.InterfaceIndex));
        }
        else
        {
            socket.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)UnicastInterface, binding.InterfaceIndex);
        }

        if (source is not null && source.AddressFamily == socket.AddressFamily)
        {
            // Port 0 lets the system pick the local port; a source of the other family is skipped
            // rather than failing the bind.
            socket.Bind(new IPEndPoint(source, 0));
        }
    }

    /// <summary>
    /// Uses one SYN attempt and no IP-level SYN retransmissions for the diagnosis probe.
    /// </summary>
    /// <remarks>
    /// The initial retransmission timeout is the probe's timeout, clamped to between 100 ms and
    /// 60 s.
    /// </remarks>
    public static void SingleSyn(Socket socket, TimeSpan timeout)
    {
        // For example, a 5 s timeout gives 5000 (0x1388), stored low byte first as 0x88 then 0x13;
        // 30 ms becomes 100 and 2 min becomes 60000, which fits a ushort.
        var milliseconds = (ushort)Math.Clamp(timeout.TotalMilliseconds, 100, 60000);
        byte[] option =
        [
            (byte)milliseconds,
            (byte)(milliseconds >> 8),
            NoSynRetransmissions,
            0,
        ];

        try
        {
            socket.IOControl(TcpInitialRto, option, null);
        }
        catch (SocketException)
        {
            // Best effort: unsupported transports keep their normal behaviour.
        }
    }
}
