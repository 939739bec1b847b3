/*
 * Sends every destination to one fixed proxy, never bypassed, and always exposes the gate as its
 * credentials; setting credentials throws, so the gate cannot be swapped out.
 */
namespace NetDoctor.Windows;

using System.Net;

/// <summary>
/// A fixed proxy whose credentials pass through the <see cref="ProxyCredentialGate"/>.
/// </summary>
internal sealed class GatedProxy(Uri proxy, ICredentials gate) : IWebProxy
{
    public ICredentials Credentials
    {
        get => gate;
        set => throw new NotSupportedException("The credentials of a gated proxy are fixed.");
    }

    public Uri GetProxy(Uri destination) => proxy;

    public bool IsBypassed(Uri host) => false;
}
