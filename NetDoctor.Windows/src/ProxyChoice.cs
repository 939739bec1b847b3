/*
 * Pairs a proxy with an optional credential, where a null Proxy means a direct connection; its
 * trust stays None unless an initializer sets it.
 */
namespace NetDoctor.Windows;

using System.Net;

/// <summary>A proxy, or the unambiguous absence of one.</summary>
internal sealed record ProxyChoice(Uri? Proxy, NetworkCredential? Credential)
{
    public static ProxyChoice Direct { get; } = new(null, null);

    /// <summary>Where a credential for this proxy may travel - see <see cref="ProxyTrust"/>.</summary>
    public ProxyTrust Trust { get; init; } = ProxyTrust.None;
}
