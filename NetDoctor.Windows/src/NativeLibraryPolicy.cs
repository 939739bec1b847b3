/*
 * Restricts where the process may load native libraries from, using one kernel call.
 */
using System.Net.Http;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Core.Platform;
using NetDoctor.Windows.Interop;

namespace NetDoctor.Windows;

/// <summary>
/// Native code must never be loaded from the application directory, which is user-writable:
/// planting a DLL there would otherwise run with the user's privileges. Only the system
/// directory is searched.
/// </summary>
public static class NativeLibraryPolicy
{
    private const uint LoadLibrarySearchSystem32 = 0x800;

    /// <summary>
    /// Affects only libraries loaded afterwards, so it must run before the first native load. False
    /// means the restriction was not set.
    /// </summary>
    public static bool RestrictToSystem32() => Kernel32.SetDefaultDllDirectories(LoadLibrarySearchSystem32);
}
