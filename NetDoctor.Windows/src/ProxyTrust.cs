namespace NetDoctor.Windows;


/// <summary>
/// Where a proxy may be trusted with a stored credential.
/// </summary>
/// <remarks>
/// A proxy is whatever the platform reports, and any process can write that under <c>HKCU</c>.
/// So a credential goes only to an endpoint that is trusted explicitly, or to any proxy when the
/// user chose the script.
/// </remarks>
internal sealed record ProxyTrust(
    IReadOnlySet<string> Endpoints, bool ScriptChosenByUser)
{
    /// <summary>Trust nothing - the default until something decides otherwise.</summary>
    public static ProxyTrust None { get; } = new(new HashSet<string>(), false);

    /// <summary>Whether a credential may be offered towards <paramref name="proxy"/>.</summary>
    public bool Allows(Uri proxy)
        => ScriptChosenByUser || Endpoints.Contains(ProxyReader.EndpointOf(proxy));
}
