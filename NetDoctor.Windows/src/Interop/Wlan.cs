/*
 * The Native Wifi calls and structures the Wi-Fi reader needs, as declared in wlanapi.h, laid out
 * as on x64. Everything the service returns is freed with WlanFreeMemory; the structures declare
 * only the members read here at their native offsets, and lists keep their items 8 bytes in.
 */
using System.Runtime.InteropServices;

namespace NetDoctor.Windows.Interop;

internal static unsafe class Wlan
{
    public const uint ClientVersion = 2;

    public const int ErrorSuccess = 0;
    public const int ErrorAccessDenied = 5;
    public const int ErrorInvalidState = 5023;

    public const uint OpcodeCurrentConnection = 7;
    public const uint OpcodeChannelNumber = 8;

    public const uint InterfaceStateConnected = 1;

    [DllImport("wlanapi.dll")]
    public static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

    [DllImport("wlanapi.dll")]
    public static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    public static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out InterfaceInfoList* interfaceList);

    [DllImport("wlanapi.dll")]
    public static extern int WlanQueryInterface(
        IntPtr clientHandle, Guid* interfaceGuid, uint opCode, IntPtr reserved, out uint dataSize, out void* data,
        IntPtr opcodeValueType);

    [DllImport("wlanapi.dll")]
    public static extern int WlanGetNetworkBssList(
        IntPtr clientHandle, Guid* interfaceGuid, Dot11Ssid* ssid, int bssType, bool securityEnabled, IntPtr reserved,
        out BssList* bssList);

    [DllImport("wlanapi.dll")]
    public static extern void WlanFreeMemory(void* memory);

    /// <summary>The header of WLAN_INTERFACE_INFO_LIST; the items follow it.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct InterfaceInfoList
    {
        public uint NumberOfItems;
        public uint Index;
    }

    /// <summary>The header of WLAN_BSS_LIST; the entries follow it.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct BssList
    {
        public uint TotalSize;
        public uint NumberOfItems;
    }

    /// <summary>WLAN_INTERFACE_INFO (532 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InterfaceInfo
    {
        public Guid InterfaceGuid;
        public fixed char Description[256];
        public uint State;
    }

    /// <summary>DOT11_SSID.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Dot11Ssid
    {
        public uint Length;
        public fixed byte Ssid[32];
    }

    /// <summary>WLAN_CONNECTION_ATTRIBUTES with its association and security attributes.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 604)]
    public struct ConnectionAttributes
    {
        [FieldOffset(0)] public uint State;
        [FieldOffset(520)] public Dot11Ssid Ssid;
        [FieldOffset(556)] public int BssType;
        [FieldOffset(560)] public fixed byte Bssid[6];
        /// <summary>DOT11_PHY_TYPE.</summary>
        [FieldOffset(568)] public int PhyType;
        /// <summary>0 to 100.</summary>
        [FieldOffset(576)] public uint SignalQuality;
        /// <summary>Kilobits per second.</summary>
        [FieldOffset(580)] public uint RxRate;
        [FieldOffset(584)] public uint TxRate;
        [FieldOffset(588)] public int SecurityEnabled;
    }

    /// <summary>WLAN_BSS_ENTRY (360 bytes).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 360)]
    public struct BssEntry
    {
        [FieldOffset(40)] public fixed byte Bssid[6];
        /// <summary>Kilohertz.</summary>
        [FieldOffset(92)] public uint ChCenterFrequency;
    }
}
