/*
 * The two kernel32 calls the readers need: restricting where native libraries load from, and
 * freeing strings that WinHTTP hands back in global memory.
 */
using System.Runtime.InteropServices;

namespace NetDoctor.Windows.Interop;

internal static class Kernel32
{
    /// <summary>BOOL SetDefaultDllDirectories(DWORD DirectoryFlags).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetDefaultDllDirectories(uint directoryFlags);

    /// <summary>HGLOBAL GlobalFree(HGLOBAL hMem); returns zero on success.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalFree(IntPtr memory);
}
