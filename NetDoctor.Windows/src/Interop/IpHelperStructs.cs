/*
 * The IP Helper rows and socket addresses, laid out as on x64: SOCKADDR_INET and SOCKADDR_IN6
 * (28 bytes), MIB_IPFORWARD_ROW2 (104), MIB_IF_ROW2 (1352), MIB_IPNET_ROW2 (88) and
 * MIB_IPINTERFACE_ROW (168), each declaring only the members read or set here at their native
 * offsets. The tables share one 8-byte header whose rows follow it; callers step over the rows
 * by the sizes above.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NetDoctor.Windows.Interop;

/// <summary>SOCKADDR_INET: an IPv4 or IPv6 socket address told apart by its family.</summary>
[StructLayout(LayoutKind.Explicit, Size = 28)]
internal unsafe struct SockaddrInet
{
    private const ushort AfInet = 2;
    private const ushort AfInet6 = 23;

    [FieldOffset(0)] public ushort Family;
    [FieldOffset(2)] public ushort Port;
    /// <summary>sin_addr of the IPv4 form.</summary>
    [FieldOffset(4)] public fixed byte V4Address[4];
    /// <summary>sin6_addr of the IPv6 form, after its flow information.</summary>
    [FieldOffset(8)] public fixed byte V6Address[16];
    [FieldOffset(24)] public uint ScopeId;

    public static SockaddrInet From(IPAddress address)
    {
        var result = default(SockaddrInet);
        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            result.Family = AfInet;
            for (var i = 0; i < 4; i++)
            {
                result.V4Address[i] = bytes[i];
            }
        }
        else
        {
            result.Family = AfInet6;
            for (var i = 0; i < 16; i++)
            {
                result.V6Address[i] = bytes[i];
            }
            result.ScopeId = (uint)address.ScopeId;
        }
        return result;
    }

    /// <returns>The address, or <see langword="null"/> for a family other than IPv4 or IPv6.</returns>
    public IPAddress? ToAddress()
    {
        switch (Family)
        {
            case AfInet:
                var v4 = new byte[4];
                for (var i = 0; i < 4; i++)
                {
                    v4[i] = V4Address[i];
                }
                return new IPAddress(v4);
            case AfInet6:
                var v6 = new byte[16];
                for (var i = 0; i < 16; i++)
                {
                    v6[i] = V6Address[i];
                }
                return new IPAddress(v6, ScopeId);
            default:
                return null;
        }
    }
}

/// <summary>SOCKADDR_IN6, as the IPv6 echo call takes its source and destination.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct SockaddrIn6
{
    public ushort Family;
    public ushort Port;
    public uint FlowInfo;
    public fixed byte Address[16];
    public uint ScopeId;

    /// <summary>A null address gives the unspecified address, which lets the system choose.</summary>
    public static SockaddrIn6 From(IPAddress? address)
    {
        var result = default(SockaddrIn6);
        result.Family = (ushort)AddressFamily.InterNetworkV6;
        if (address is not null)
        {
            var bytes = address.GetAddressBytes();
            for (var i = 0; i < 16; i++)
            {
                result.Address[i] = bytes[i];
            }
            result.ScopeId = (uint)address.ScopeId;
        }
        return result;
    }
}

/// <summary>MIB_IPFORWARD_ROW2, with IP_ADDRESS_PREFIX flattened into its two members.</summary>
[StructLayout(LayoutKind.Explicit, Size = 104)]
internal struct MibIpForwardRow2
{
    [FieldOffset(8)] public uint InterfaceIndex;
    [FieldOffset(12)] public SockaddrInet DestinationPrefix;
    [FieldOffset(40)] public byte DestinationPrefixLength;
    [FieldOffset(44)] public SockaddrInet NextHop;
    [FieldOffset(84)] public uint Metric;
    /// <summary>NL_ROUTE_ORIGIN: 0 manual, 1 well-known, 2 DHCP, 3 router advertisement.</summary>
    [FieldOffset(100)] public int Origin;
}

/// <summary>MIB_IF_ROW2.</summary>
[StructLayout(LayoutKind.Explicit, Size = 1352)]
internal unsafe struct MibIfRow2
{
    public const byte HardwareInterfaceFlag = 0x1;
    public const byte FilterInterfaceFlag = 0x2;
    public const byte ConnectorPresentFlag = 0x4;

    [FieldOffset(8)] public uint InterfaceIndex;
    [FieldOffset(12)] public Guid InterfaceGuid;
    /// <summary>WCHAR[IF_MAX_STRING_SIZE + 1], null-terminated.</summary>
    [FieldOffset(28)] public fixed char Alias[257];
    [FieldOffset(542)] public fixed char Description[257];
    [FieldOffset(1124)] public uint Mtu;
    [FieldOffset(1128)] public uint Type;
    [FieldOffset(1132)] public uint TunnelType;
    [FieldOffset(1140)] public uint PhysicalMediumType;
    /// <summary>InterfaceAndOperStatusFlags: the bits named by the flag constants.</summary>
    [FieldOffset(1152)] public byte InterfaceAndOperStatusFlags;
    [FieldOffset(1156)] public uint OperStatus;
    [FieldOffset(1164)] public uint MediaConnectState;
    [FieldOffset(1192)] public ulong TransmitLinkSpeed;
    [FieldOffset(1200)] public ulong ReceiveLinkSpeed;
    [FieldOffset(1208)] public ulong InOctets;
    [FieldOffset(1280)] public ulong OutOctets;
}

/// <summary>MIB_IPNET_ROW2.</summary>
[StructLayout(LayoutKind.Explicit, Size = 88)]
internal struct MibIpNetRow2
{
    [FieldOffset(0)] public SockaddrInet Address;
    [FieldOffset(28)] public uint InterfaceIndex;
    [FieldOffset(72)] public uint PhysicalAddressLength;
    /// <summary>NL_NEIGHBOR_STATE: unreachable, incomplete, probe, delay, stale, reachable, permanent.</summary>
    [FieldOffset(76)] public int State;
}

/// <summary>MIB_IPINTERFACE_ROW.</summary>
[StructLayout(LayoutKind.Explicit, Size = 168)]
internal struct MibIpInterfaceRow
{
    [FieldOffset(16)] public uint InterfaceIndex;
    [FieldOffset(44)] public byte UseAutomaticMetric;
    [FieldOffset(148)] public uint Metric;
}

/// <summary>
/// The header shared by MIB_IF_TABLE2, MIB_IPFORWARD_TABLE2 and MIB_IPINTERFACE_TABLE; the rows
/// start 8 bytes in.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct MibTableHeader
{
    public uint NumEntries;
}
