/*
 * WinHTTP's proxy calls with their structures and constants, as declared in winhttp.h. Strings
 * the proxy calls return are owned by the caller and released with GlobalFree, which TakeString
 * does after copying them.
 */
using System.Runtime.InteropServices;

namespace NetDoctor.Windows.Interop;

internal static class WinHttp
{
    public const uint WinHttpAccessTypeNoProxy = 1;
    public const uint WinHttpAccessTypeNamedProxy = 3;

    public const uint WinHttpAutoProxyAutoDetect = 0x1;
    public const uint WinHttpAutoProxyConfigUrl = 0x2;
    public const uint WinHttpAutoDetectTypeDhcp = 0x1;
    public const uint WinHttpAutoDetectTypeDns = 0x2;

    public const int ErrorWinHttpLoginFailure = 12015;
    public const int ErrorWinHttpBadAutoProxyScript = 12166;
    public const int ErrorWinHttpUnableToDownloadScript = 12167;

    /// <summary>WINHTTP_AUTOPROXY_OPTIONS (32 bytes on x64).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AutoProxyOptions
    {
        public uint Flags;
        public uint AutoDetectFlags;
        public IntPtr AutoConfigUrl;
        public IntPtr Reserved;
        public uint ReservedValue;
        public int AutoLogonIfChallenged;
    }

    /// <summary>WINHTTP_PROXY_INFO (24 bytes on x64).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProxyInfo
    {
        public uint AccessType;
        public IntPtr Proxy;
        public IntPtr ProxyBypass;
    }

    /// <summary>WINHTTP_CURRENT_USER_IE_PROXY_CONFIG (32 bytes on x64).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CurrentUserIEProxyConfig
    {
        public int AutoDetect;
        public IntPtr AutoConfigUrl;
        public IntPtr Proxy;
        public IntPtr ProxyBypass;
    }

    [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr WinHttpOpen(string agent, uint accessType, string? proxy, string? proxyBypass, uint flags);

    [DllImport("winhttp.dll", SetLastError = true)]
    public static extern bool WinHttpSetTimeouts(IntPtr handle, int resolveTimeout, int connectTimeout, int sendTimeout, int receiveTimeout);

    [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool WinHttpGetProxyForUrl(IntPtr session, string url, ref AutoProxyOptions options, out ProxyInfo info);

    [DllImport("winhttp.dll", SetLastError = true)]
    public static extern bool WinHttpGetIEProxyConfigForCurrentUser(out CurrentUserIEProxyConfig config);

    [DllImport("winhttp.dll", SetLastError = true)]
    public static extern bool WinHttpGetDefaultProxyConfiguration(out ProxyInfo info);

    [DllImport("winhttp.dll", SetLastError = true)]
    public static extern bool WinHttpCloseHandle(IntPtr handle);

    /// <summary>
    /// Copies a string WinHTTP allocated and frees it; null for a null pointer.
    /// </summary>
    public static string? TakeString(IntPtr value)
    {
        if (value == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(value);
        }
        finally
        {
            Kernel32.GlobalFree(value);
        }
    }
}
