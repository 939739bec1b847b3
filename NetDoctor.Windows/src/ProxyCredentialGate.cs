/*
 * Answers a proxy's credential request in a fixed order. It returns nothing for a proxy the trust
 * rejects. Otherwise it takes the configured credentials' answer, and falls back to the account's
 * default credentials only for Negotiate, NTLM or Kerberos. Offered records that some credential
 * went out, so the caller can tell whether authentication was attempted.
 */
namespace NetDoctor.Windows;

using System.Net;
using System.Threading;

/// <summary>
/// The only credentials a diagnosis ever offers to a proxy.
/// </summary>
/// <remarks>
/// A proxy is whatever <c>HKCU</c> says, so it is not trusted with an account unless
/// <see cref="ProxyTrust"/> allows it. The configured credentials are offered first; of the
/// account-derived kind only <see cref="CredentialCache.DefaultNetworkCredentials"/> passes, and
/// only for an integrated scheme, since that never discloses a secret.
/// </remarks>
internal sealed class ProxyCredentialGate(ProxyTrust trust, ICredentials? configured)
    : ICredentials
{
    /// <summary>
    /// Set to 1 with Interlocked and read with Volatile, since requests may arrive on another
    /// thread than the reader; it never returns to 0.
    /// </summary>
    private int _offered;

    /// <summary>Whether a credential was offered anywhere.</summary>
    public bool Offered => Volatile.Read(ref _offered) != 0;

    public NetworkCredential? GetCredential(Uri uri, string authType)
    {
        if (!trust.Allows(uri))
        {
            return null;
        }

        var credential = configured?.GetCredential(uri, authType)
            ?? (IsIntegrated(authType) ? CredentialCache.DefaultNetworkCredentials : null);

        // The configured credentials can themselves hand back the default credentials, so this
        // second check strips them for a non-integrated scheme such as Basic.
        if (ReferenceEquals(credential, CredentialCache.DefaultNetworkCredentials) && !IsIntegrated(authType))
        {
            credential = null;
        }
        if (credential is not null)
        {
            Interlocked.Exchange(ref _offered, 1);
        }
        return credential;
    }

    private static bool IsIntegrated(string authType)
        => authType.Equals("Negotiate", StringComparison.OrdinalIgnoreCase)
           || authType.Equals("NTLM", StringComparison.OrdinalIgnoreCase)
           || authType.Equals("Kerberos", StringComparison.OrdinalIgnoreCase);
}
