/*
 * The IP Helper calls used for routes, neighbours, interfaces, interface metrics and ICMP echo, as
 * declared in netioapi.h and icmpapi.h. Every row and table is passed by pointer; tables come back
 * allocated by the system and go back through FreeMibTable. The status codes are the Win32 error
 * codes the callers switch on.
 */
using System.Runtime.InteropServices;

namespace NetDoctor.Windows.Interop;

internal static unsafe class IpHelper
{
    public const int ErrorSuccess = 0;
    public const int ErrorNotFound = 1168;
    public const int ErrorNetworkUnreachable = 1231;
    public const int ErrorHostUnreachable = 1232;

    /// <summary>ERROR_NOT_SUPPORTED, reported when this system has no GetIpNetEntry2.</summary>
    private const int ErrorNotSupported = 50;

    [DllImport("iphlpapi.dll")]
    public static extern int GetBestRoute2(
        ulong* interfaceLuid, uint interfaceIndex, SockaddrInet* sourceAddress, SockaddrInet* destinationAddress,
        uint addressSortOptions, MibIpForwardRow2* bestRoute, SockaddrInet* bestSourceAddress);

    [DllImport("iphlpapi.dll")]
    public static extern int GetIfEntry2(MibIfRow2* row);

    [DllImport("iphlpapi.dll")]
    public static extern int GetIfTable2(out MibTableHeader* table);

    [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetEntry2")]
    private static extern int GetIpNetEntry2Native(MibIpNetRow2* row);

    /// <summary>
    /// A system without the call (Wine has none) answers like a failed call, so the neighbour
    /// reads as unknown instead of failing the stage.
    /// </summary>
    public static int GetIpNetEntry2(MibIpNetRow2* row)
    {
        try
        {
            return GetIpNetEntry2Native(row);
        }
        catch (EntryPointNotFoundException)
        {
            return ErrorNotSupported;
        }
    }

    [DllImport("iphlpapi.dll")]
    public static extern int GetIpInterfaceTable(ushort family, out MibTableHeader* table);

    [DllImport("iphlpapi.dll")]
    public static extern int GetIpForwardTable2(ushort family, out MibTableHeader* table);

    [DllImport("iphlpapi.dll")]
    public static extern void FreeMibTable(void* memory);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern IntPtr IcmpCreateFile();

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern IntPtr Icmp6CreateFile();

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern uint IcmpSendEcho2Ex(
        IntPtr icmpHandle, IntPtr @event, IntPtr apcRoutine, IntPtr apcContext,
        uint sourceAddress, uint destinationAddress, byte* requestData, ushort requestSize,
        IntPtr requestOptions, byte* replyBuffer, uint replySize, uint timeout);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern uint Icmp6SendEcho2(
        IntPtr icmpHandle, IntPtr @event, IntPtr apcRoutine, IntPtr apcContext,
        SockaddrIn6* sourceAddress, SockaddrIn6* destinationAddress, byte* requestData, ushort requestSize,
        IntPtr requestOptions, byte* replyBuffer, uint replySize, uint timeout);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern bool IcmpCloseHandle(IntPtr icmpHandle);
}
