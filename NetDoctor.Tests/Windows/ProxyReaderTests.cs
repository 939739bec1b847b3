/*
 * Checks the proxy decisions that ProxyReader makes from settings it is handed, without WinHTTP:
 * which proxy a URL gets (environment variables first, then the automatic answer, then the manual
 * proxy per scheme unless bypassed), how an environment proxy and its credentials are read, which
 * endpoints are trusted with a credential and what the gate then offers, when a configuration
 * script may be asked again with a sign-in, and that a published script address loses its query.
 * Reading the live settings (WinHttpGetIEProxyConfigForCurrentUser and the automatic lookup) is
 * P/Invoke and is not tested here.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Windows;

namespace NetDoctor.Tests.Windows;

/// <summary>
/// Calls ProxyReader's static decision methods with settings and lookups built in each test, so
/// nothing live is read.
/// </summary>
public sealed class ProxyReaderTests
{
    /// <summary>
    /// A plain host:port with no scheme prefix, so it applies to every scheme.
    /// </summary>
    private const string Manual = "manual:8080";

    /// <summary>
    /// An HTTP_PROXY entry covers only http URLs, yet the https case still yields null rather than
    /// Manual. ALL_PROXY covers https. A NO_PROXY match gives direct, and GATEWAY_INTERFACE turns
    /// the environment off, so Manual applies. A Direct automatic answer beats Manual, while
    /// ScriptFailed falls back to it.
    /// </summary>
    [Theory]
    [InlineData("HTTP_PROXY=env:3128", "http://www.example.com/", Manual, null, "env:3128")]
    [InlineData("HTTP_PROXY=env:3128", "https://www.example.com/", Manual, null, null)]
    [InlineData("HTTP_PROXY=env:3128|ALL_PROXY=all:1080", "https://www.example.com/", Manual, null, "all:1080")]
    [InlineData("HTTP_PROXY=env:3128|NO_PROXY=.example.com", "http://www.example.com/", Manual, null, null)]
    [InlineData("HTTP_PROXY=env:3128|GATEWAY_INTERFACE=CGI/1.1", "http://www.example.com/", Manual, null, Manual)]
    [InlineData("", "http://www.example.com/", null, null, null)]
    [InlineData("", "http://www.example.com/", Manual, null, Manual)]
    [InlineData("", "http://www.example.com/", Manual, ProxyResolutionOutcome.Proxy, "pac:8080")]
    [InlineData("", "http://www.example.com/", Manual, ProxyResolutionOutcome.Direct, null)]
    [InlineData("", "http://www.example.com/", Manual, ProxyResolutionOutcome.ScriptFailed, Manual)]
    public void ChooseTakesTheEnvironmentThenTheAutomaticAnswerThenTheManualProxy(
        string environment, string url, string? manual, ProxyResolutionOutcome? automatic, string? expected)
    {
        // "A=x|B=y" becomes a dictionary, and an empty string gives an empty one.
        var variables = environment.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .ToDictionary(pair => pair.Split('=')[0], pair => pair.Split('=')[1]);
        // Automatic detection counts as on whenever a resolution outcome is given. Without a
        // manual proxy there are no user settings at all.
        var user = manual is null ? null : new ProxyReader.UserSettings(automatic is not null, null, manual, null);

        // The resolver reads automatic!.Value, which throws when automatic is null. The rows with
        // no outcome therefore pass only if Choose never asks the resolver when detection is off.
        var choice = ProxyReader.Choose(new Uri(url), true, variables.GetValueOrDefault, user,
            (_, _) => new ProxyReply(automatic!.Value, automatic == ProxyResolutionOutcome.Proxy ? ["pac:8080"] : []));

        // Authority is host:port, so the scheme and path of the chosen proxy are not compared.
        Assert.Equal(expected, choice.Proxy?.Authority);
    }

    /// <summary>
    /// The user and password are percent-decoded, and a backslash splits off a domain. https and
    /// socks5 get their default ports (socks5's 1080 shows in the string). An empty port or one
    /// over 65535 gives no proxy.
    /// </summary>
    [Theory]
    [InlineData("user:p%40ss@proxy:3128", "http://proxy:3128/", "user", "p@ss")]
    [InlineData("CORP%5Calice:s%3Acret@proxy:3128", "http://proxy:3128/", @"CORP\alice", "s:cret")]
    [InlineData("https://secure", "https://secure/", null, null)]
    [InlineData("socks5://relay", "socks5://relay:1080/", null, null)]
    [InlineData("[::1]:8080", "http://[::1]:8080/", null, null)]
    [InlineData("proxy:", null, null, null)]
    [InlineData("proxy:70000", null, null, null)]
    public void AnEnvironmentProxyIsReadWithItsCredentialApart(string value, string? proxy, string? user, string? password)
    {
        var parsed = ProxyReader.ParseEnvironmentProxy(value);

        Assert.Equal(proxy, parsed?.Proxy.ToString());
        var credential = parsed?.Credential;
        // Domain and user name are put back together as Domain\User, so the test can compare them
        // with the expected text.
        Assert.Equal(user, credential is null ? null : credential.Domain.Length > 0 ? $@"{credential.Domain}\{credential.UserName}" : credential.UserName);
        Assert.Equal(password, credential?.Password);
    }

    /// <summary>
    /// A scheme-specific entry wins, and a plain entry applies to every scheme. A URL with no
    /// matching entry gets null. Credentials in an entry are stripped, and an unreadable entry is
    /// skipped in favour of the next.
    /// </summary>
    [Theory]
    [InlineData("http=web:80;https=secure:443", "https://x.example/", "secure:443")]
    [InlineData("http=web:80;https=secure:443", "http://x.example/", "web:80")]
    [InlineData("proxy:3128", "https://x.example/", "proxy:3128")]
    [InlineData("ftp=files:21", "http://x.example/", null)]
    [InlineData("http=user:pw@web:80", "http://x.example/", "web:80")]
    [InlineData("http=bad<>:80;proxy:3128", "http://x.example/", "proxy:3128")]
    public void TheManualProxyIsChosenPerScheme(string setting, string url, string? expected) =>
        Assert.Equal(expected, ProxyReader.ProxyFor(new Uri(url), setting));

    /// <summary>
    /// &lt;local&gt; matches only dotless hosts. Wildcards match subdomains even when the entry
    /// carries a port or scheme. A bare domain does not match its subdomains, and a null list
    /// bypasses nothing.
    /// </summary>
    [Theory]
    [InlineData("<local>", "http://intranet/", true)]
    [InlineData("<local>", "http://www.example.com/", false)]
    [InlineData("<local>;*.corp.example", "http://a.corp.example/", true)]
    [InlineData("*.corp.example:8080", "http://a.corp.example/", true)]
    [InlineData("https://10.*", "http://10.1.2.3/", true)]
    [InlineData("example.com", "http://www.example.com/", false)]
    [InlineData(null, "http://intranet/", false)]
    public void TheBypassListMatchesHostsAndLocalNames(string? bypass, string url, bool bypassed) =>
        Assert.Equal(bypassed, ProxyReader.IsBypassed(new Uri(url), bypass));

    /// <summary>
    /// The manual endpoint and the HTTPS_PROXY value are always trusted. Any other endpoint is
    /// trusted only when a script is configured, detection is off and automatic answers are
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData(false, null, true, "http://other:8080", false)]
    [InlineData(false, null, true, "http://corp:8080", true)]
    [InlineData(false, null, true, "http://env:3128", true)]
    [InlineData(false, "http://wpad/proxy.pac", true, "http://other:8080", true)]
    [InlineData(true, "http://wpad/proxy.pac", true, "http://other:8080", false)]
    [InlineData(false, "http://wpad/proxy.pac", false, "http://other:8080", false)]
    public void OnlyConfiguredEndpointsOrAUserChosenScriptAreTrusted(
        bool autoDetect, string? script, bool automaticAllowed, string proxy, bool trusted)
    {
        var user = new ProxyReader.UserSettings(autoDetect, script, "http=corp:8080", null);

        // The environment lookup answers only HTTPS_PROXY.
        var trust = ProxyReader.TrustFor(user, name => name == "HTTPS_PROXY" ? "env:3128" : null, automaticAllowed);

        Assert.Equal(trusted, trust.Allows(new Uri(proxy)));
    }

    [Fact]
    public void TheGateOffersCredentialsOnlyToATrustedProxyAndTheAccountOnlyToIntegratedSchemes()
    {
        var corp = new Uri("http://corp:8080");
        var trust = ProxyReader.Trust("corp:8080", [], false);
        var configured = new ProxyCredentialGate(trust, new NetworkCredential("u", "p"));
        var account = new ProxyCredentialGate(trust, CredentialCache.DefaultNetworkCredentials);

        // Offered stays false until a credential is actually handed out. The logged-on account
        // goes only to Negotiate and NTLM, and a null configured credential falls back to that
        // account.
        Assert.Null(configured.GetCredential(new Uri("http://other:8080"), "Basic"));
        Assert.False(configured.Offered);
        Assert.Equal("u", configured.GetCredential(corp, "Basic")?.UserName);
        Assert.True(configured.Offered);
        Assert.Null(account.GetCredential(corp, "Basic"));
        Assert.False(account.Offered);
        Assert.Same(CredentialCache.DefaultNetworkCredentials, account.GetCredential(corp, "Negotiate"));
        Assert.Same(CredentialCache.DefaultNetworkCredentials, new ProxyCredentialGate(trust, null).GetCredential(corp, "NTLM"));
    }

    /// <summary>
    /// A retry needs detection off. Of the two error codes, only 12015 allows it.
    /// </summary>
    [Theory]
    [InlineData(false, "http://wpad/proxy.pac", 12015, true)]
    [InlineData(true, "http://wpad/proxy.pac", 12015, false)]
    [InlineData(false, "http://wpad/proxy.pac", 12167, false)]
    public void AScriptIsAskedAgainWithASignInOnlyWhenTheUserChoseIt(bool autoDetect, string script, int error, bool retry) =>
        Assert.Equal(retry, ProxyReader.MayRetryWithSignIn(new ProxyReader.UserSettings(autoDetect, script, null, null), error));

    /// <summary>
    /// The query is dropped, and an address that cannot be parsed is replaced by fixed placeholder
    /// text.
    /// </summary>
    [Theory]
    [InlineData("http://wpad.corp/proxy.pac?token=secret", "http://wpad.corp/proxy.pac")]
    [InlineData("not an address", "(an address that could not be read)")]
    public void APublishedScriptAddressKeepsNoQuery(string url, string published) =>
        Assert.Equal(published, ProxyReader.SanitizeUrl(url));
}
