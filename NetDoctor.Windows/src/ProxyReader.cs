/*
 * Reads the current user's proxy settings, the machine's WinHTTP default and the proxy environment
 * variables, then decides which proxy a URL should use and which proxy endpoints to trust. Choose
 * and ResolveAsync both start from ReadUser. Environment variables override everything in Choose.
 * Automatic configuration goes through ResolveAutomatically on a dedicated thread. Manual entries
 * are resolved through ProxyEntries, ProxyFor and IsBypassed. Every proxy string passes through
 * StripCredentials and SanitizeServer before it is parsed or reported, and Read builds the
 * published summary from the same helpers.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Windows.Interop;
using Microsoft.Win32;

namespace NetDoctor.Windows;

/// <summary>
/// Reads proxy settings from the sources Windows and WinHTTP use: the current
/// user's Internet settings, the machine's WinHTTP defaults, and the process's
/// environment variables. HTTP_PROXY is honoured only outside CGI processes.
/// </summary>
internal static class ProxyReader
{
    /// <summary>
    /// Caps how many entries are read from any semicolon- or space-separated proxy or bypass list,
    /// so an oversized setting cannot make the parsers and regex checks run without bound.
    /// </summary>
    private const int MaxListEntries = 64;

    /// <summary>
    /// Matched in ResolveAutomatically so that a discovery-only lookup which finds no script
    /// returns null and falls back to the manual settings, rather than reporting an error.
    /// </summary>
    private const int ErrorAutoDetectionFailed = 12180;

    /// <summary>
    /// The endpoints this configuration names for proxy traffic, and whether the
    /// user chose a configuration script that may name further ones.
    /// </summary>
    internal static ProxyTrust TrustFor(UserSettings? user, Func<string, string?> environment, bool automaticAllowed)
        => Trust(user?.Proxy, EnvironmentProxies(environment).Values.Select(p => p.Proxy),
            automaticAllowed && user is not null && !user.AutoDetect && user.AutoConfigUrl is not null);

    internal static ProxyTrust Trust(string? manual, IEnumerable<Uri> environment, bool scriptChosenByUser)
    {
        var endpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, server) in manual is not null ? ProxyEntries(manual) : [])
            if (Uri.TryCreate("http://" + server, UriKind.Absolute, out var proxy)) endpoints.Add(EndpointOf(proxy));
        foreach (var proxy in environment) endpoints.Add(EndpointOf(proxy));
        return new ProxyTrust(endpoints, scriptChosenByUser);
    }

    internal static string EndpointOf(Uri proxy) => proxy.IdnHost + ":" + proxy.Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// HTTP_PROXY and HTTPS_PROXY, with ALL_PROXY filling either scheme left
    /// unset. HTTP_PROXY is ignored in a CGI process, where a client's "Proxy"
    /// request header arrives under that name.
    /// </summary>
    internal static Dictionary<string, EnvironmentProxy> EnvironmentProxies(Func<string, string?> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // With GATEWAY_INTERFACE set, http stays null, so ALL_PROXY may still fill the HTTP scheme
        // below.
        var http = read("GATEWAY_INTERFACE") is null ? ParseEnvironmentProxy(read("HTTP_PROXY")) : null;
        var https = ParseEnvironmentProxy(read("HTTPS_PROXY"));
        if (http is null || https is null)
        {
            // ALL_PROXY is read only when a scheme is missing, and it never replaces a scheme that
            // is already set. With HTTP_PROXY=a:1 and ALL_PROXY=b:2, http becomes a:1 and https
            // becomes b:2.
            var shared = ParseEnvironmentProxy(read("ALL_PROXY"));
            http ??= shared;
            https ??= shared;
        }

        var proxies = new Dictionary<string, EnvironmentProxy>(StringComparer.OrdinalIgnoreCase);
        if (http is not null) proxies[Uri.UriSchemeHttp] = http;
        if (https is not null) proxies[Uri.UriSchemeHttps] = https;
        return proxies;
    }

    internal static EnvironmentProxy? ParseEnvironmentProxy(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;

        // curl's default scheme for a bare host:port is HTTP, including for
        // proxy *_PROXY settings, so an unprefixed value is not ignored.
        var scheme = "http"; ushort port = 80;
        var rest = value;
        // The first matching prefix wins. A value with none of these prefixes keeps the http
        // defaults and the whole string as its remainder.
        foreach (var (prefix, prefixScheme, defaultPort) in EnvironmentSchemes)
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                scheme = prefixScheme; port = defaultPort; rest = value[prefix.Length..]; break;
            }

        string? user = null, password = null;
        // The last '@' separates userinfo from host, so an unescaped '@' inside a password stays
        // in the password. For "user:p%40ss@proxy:3128", user is "user", password is "p@ss" and
        // rest is "proxy:3128".
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            var userInfo = Uri.UnescapeDataString(rest[..at]);
            rest = rest[(at + 1)..];
            var colon = userInfo.IndexOf(':', StringComparison.Ordinal);
            user = colon < 0 ? userInfo : userInfo[..colon];
            password = colon < 0 ? null : userInfo[(colon + 1)..];
        }

        var host = rest;
        var close = rest.IndexOf(']', StringComparison.Ordinal);
        var portSeparator = rest.LastIndexOf(':');
        // A colon inside brackets is part of an IPv6 address, not a port. "[::1]:8080" takes port
        // 8080, while "[::1]" keeps the whole text as host and the scheme's default port.
        if (portSeparator >= 0 && (close < 0 || portSeparator > close))
        {
            host = rest[..portSeparator];
            var portStart = portSeparator + 1;
            var portEnd = portStart;
            while (portEnd < rest.Length && char.IsDigit(rest[portEnd])) portEnd++;
            // Only the digits right after the colon are parsed, so "proxy:8080/path" yields port
            // 8080. "proxy:" or a port above 65535 makes the whole value unusable, and null is
            // returned.
            if (!ushort.TryParse(rest.AsSpan(portSeparator + 1, portEnd - portSeparator - 1),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) return null;
        }

        try
        {
            var builder = new UriBuilder(scheme, host, port);
            // The Uri is taken before any credentials are set on the builder, so the stored proxy
            // address never carries userinfo. The credentials travel separately as a
            // NetworkCredential.
            var proxy = builder.Uri;
            if (user is not null) builder.UserName = Uri.EscapeDataString(user);
            if (password is not null) builder.Password = Uri.EscapeDataString(password);
            // Empty user and password, written ":@host", are encoded as ":" so that CredentialFrom
            // returns the process's default logon credentials. A bare "@host" gives an empty
            // userinfo and no credential.
            var userInfo = user == string.Empty && password == string.Empty ? ":" : builder.Uri.UserInfo;
            return new EnvironmentProxy(proxy, CredentialFrom(userInfo));
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException)
        {
            return null;
        }
    }

    internal static NetworkCredential? CredentialFrom(string? userInfo)
    {
        // Null, empty or blank userinfo means no credentials at all.
        if (string.IsNullOrWhiteSpace(userInfo)) return null;

        if (userInfo == ":")
            return CredentialCache.DefaultNetworkCredentials;

        // The name is split on the first ':' and then on the first backslash. For example,
        // "CORP%5Calice:s%3Acret" becomes domain "CORP", user "alice" and password "s:cret".
        // Without a ':' the password is empty, not null.
        var value = Uri.UnescapeDataString(userInfo);
        var password = string.Empty;
        var separator = value.IndexOf(':', StringComparison.Ordinal);
        if (separator >= 0)
        {
            password = value[(separator + 1)..];
            value = value[..separator];
        }

        string? domain = null;
        var at = value.IndexOf('\\', StringComparison.Ordinal);
        if (at >= 0)
        {
            domain = value[..at];
            value = value[(at + 1)..];
        }

        return new NetworkCredential(value, password, domain);
    }

    internal static bool NoProxyMatches(Uri url, string? noProxy)
    {
        if (string.IsNullOrWhiteSpace(noProxy)) return false;
        var host = url.Host;
        foreach (var raw in noProxy.Split(','))
        {
            var item = raw.Trim();
            if (item.Length == 0) continue;
            // A leading dot matches the domain itself and every subdomain, so ".example.com"
            // matches "example.com" and "a.example.com". An entry without a dot must equal the
            // host exactly.
            if (item[0] == '.' ? host.Equals(item[1..], StringComparison.OrdinalIgnoreCase)
                    || host.EndsWith(item, StringComparison.OrdinalIgnoreCase)
                : host.Equals(item, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the proxy for a URL from the live settings rather than a snapshot
    /// taken when the process started: environment variables first, then
    /// automatic configuration when allowed, then the manual proxy.
    /// GATEWAY_INTERFACE suppresses HTTP_PROXY. Run from a background thread:
    /// WinHTTP's automatic discovery issues network requests and can block.
    /// </summary>
    public static ProxyChoice Choose(Uri url, bool automaticAllowed)
    {
        // Each variable is read once, so the proxy choice and the trust computed from it see the
        // same values even if the environment changes meanwhile.
        var variables = EnvironmentNames.ToDictionary(name => name, Environment.GetEnvironmentVariable, StringComparer.OrdinalIgnoreCase);
        Func<string, string?> environment = variables.GetValueOrDefault;
        var user = ReadUser();
        // The trust comes from the configuration, not from the proxy chosen
        // for this URL.
        return Choose(url, automaticAllowed, environment, user, ResolveAutomatically) with
            { Trust = TrustFor(user, environment, automaticAllowed) };
    }

    internal static ProxyChoice Choose(Uri url, bool automaticAllowed, Func<string, string?> environment, UserSettings? user,
        Func<Uri, UserSettings, ProxyReply?> automatic)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(automatic);

        var environmentProxies = EnvironmentProxies(environment);
        if (environmentProxies.Count > 0)
        {
            // Only http and ws map to the HTTP variable. Every other scheme, including wss, uses
            // the HTTPS one.
            var scheme = url.Scheme is "http" or "ws" ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;
            // Once any proxy variable is set, the environment alone decides: a scheme without its
            // own entry, or a host listed in NO_PROXY, goes direct, and the user's settings are
            // never consulted.
            return environmentProxies.TryGetValue(scheme, out var selected) && !NoProxyMatches(url, environment("NO_PROXY"))
                ? new ProxyChoice(selected.Proxy, selected.Credential)
                : ProxyChoice.Direct;
        }

        if (user is null) return ProxyChoice.Direct;
        if (automaticAllowed && (user.AutoDetect || user.AutoConfigUrl is not null))
        {
            var reply = automatic(url, user);
            // Only a Direct or non-empty Proxies reply is used here. A null reply or any error
            // outcome falls through to the manual proxy.
            if (reply?.Outcome == ProxyResolutionOutcome.Direct) return ProxyChoice.Direct;
            if (reply?.Outcome == ProxyResolutionOutcome.Proxy
                && reply.Proxies is { Count: > 0 } proxies && Uri.TryCreate("http://" + proxies[0], UriKind.Absolute, out var chosen))
                // The script's reply carries no credentials.
                return new ProxyChoice(chosen, null);
        }

        // The manual proxy applies when the URL is not bypassed.
        if (user.Proxy is { } manual && !IsBypassed(url, user.Bypass)
            && ProxyFor(url, manual) is { } server && Uri.TryCreate("http://" + server, UriKind.Absolute, out var manualProxy))
            return new ProxyChoice(manualProxy, null);

        return ProxyChoice.Direct;
    }

    public static ProxyConfiguration Read(List<string> limitations)
    {
        // ReadUser returning null is recorded as a limitation, and every user-derived field then
        // takes its empty default.
        var user = ReadUser();
        var machine = ReadMachine();

        if (user is null) limitations.Add("The current user's proxy settings could not be read.");
        return new ProxyConfiguration
        {
            UserSettingsRead = user is not null,
            AutoDetect = user?.AutoDetect == true,
            AutoConfigUrl = user?.AutoConfigUrl is { } s ? SanitizeUrl(s) : null,
            ManualProxies = user?.Proxy is { } p ? ProxyEntries(p).Select(e => e.Server).Distinct(StringComparer.OrdinalIgnoreCase).ToList() : [],
            BypassList = user?.Bypass is { } by ? Split(by).Take(MaxListEntries).ToList() : [],
            WinHttpProxy = machine,
            EnvironmentProxySet = EnvironmentVariables.Any(name => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)))
        };
    }

    /// <summary>
    /// Queries WinHTTP: first automatic discovery (PAC script or WPAD), and
    /// only then the manual proxy. Discovery runs off the caller's thread – it
    /// issues network requests and can block for several seconds.
    /// </summary>
    public static async Task<ProxyReply?> ResolveAsync(Uri url, CancellationToken cancellationToken)
    {
        var user = ReadUser();
        // Unlike Choose, a missing configuration is reported as a lookup error rather than treated
        // as a direct connection.
        if (user is null) return new ProxyReply(ProxyResolutionOutcome.Error, [], "the proxy settings could not be read");

        if (user.AutoDetect || user.AutoConfigUrl is not null)
        {
            // Background threads exit when the process does, and a PAC script
            // that never answers must not keep a finished diagnosis alive.
            var work = Task.Factory.StartNew(() => ResolveAutomatically(url, user),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // The task is handed over here before it is awaited, since a timeout below returns
            // while it keeps running.
            Background.Observe(work);
            ProxyReply? reply;
            try
            {
                // A timeout becomes an Error reply. Cancellation through cancellationToken is
                // not caught and reaches the caller as an exception.
                reply = await work.WaitAsync(ResolutionLimit, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return new ProxyReply(ProxyResolutionOutcome.Error, [], "automatic proxy configuration did not finish in time");
            }
            // ResolveAutomatically returns null only when discovery alone found no script;
            // execution then continues to the manual settings.
            if (reply is not null) return reply;
        }

        // A bypassed URL goes direct; otherwise the manual proxy for its
        // scheme is used.
        if (user.Proxy is { } manual && ProxyFor(url, manual) is { } server)
            return IsBypassed(url, user.Bypass)
                ? new ProxyReply(ProxyResolutionOutcome.Direct, [], null)
                : new ProxyReply(ProxyResolutionOutcome.Proxy, [server], null);

        // Auto-detection alone that found nothing is reported as no network.
        return user.AutoDetect && user.AutoConfigUrl is null
            ? new ProxyReply(ProxyResolutionOutcome.AutoDetectFoundNothing, [], null)
            : new ProxyReply(ProxyResolutionOutcome.Direct, [], null);
    }

    /// <summary>
    /// Total wait for automatic resolution, on top of the per-request WinHTTP timeouts set in
    /// ResolveAutomatically.
    /// </summary>
    private static readonly TimeSpan ResolutionLimit = TimeSpan.FromSeconds(15);

    private static ProxyReply? ResolveAutomatically(Uri url, UserSettings user)
    {
        // The session itself uses no proxy, so downloading the configuration script does not
        // depend on the proxy being resolved.
        var session = WinHttp.WinHttpOpen("NetDoctor", WinHttp.WinHttpAccessTypeNoProxy, null, null, 0);
        if (session == IntPtr.Zero)
            return new ProxyReply(ProxyResolutionOutcome.Error, [],
                $"WinHTTP could not start (error {Marshal.GetLastPInvokeError()})");
        // The script address is copied to unmanaged memory that the options structure points to.
        // It must stay allocated through both lookups and is freed only in the finally block.
        var scriptPointer = user.AutoConfigUrl is null ? IntPtr.Zero : Marshal.StringToHGlobalUni(user.AutoConfigUrl);
        try
        {
            // Limits each of WinHTTP's resolve, connect, send and receive steps to 5000 ms, so one
            // slow server cannot use up the whole ResolutionLimit.
            WinHttp.WinHttpSetTimeouts(session, 5000, 5000, 5000, 5000);
            var options = new WinHttp.AutoProxyOptions
            {
                Flags = (user.AutoDetect ? WinHttp.WinHttpAutoProxyAutoDetect : 0)
                    | (scriptPointer == IntPtr.Zero ? 0 : WinHttp.WinHttpAutoProxyConfigUrl),
                AutoDetectFlags = user.AutoDetect ? WinHttp.WinHttpAutoDetectTypeDhcp | WinHttp.WinHttpAutoDetectTypeDns : 0,
                AutoConfigUrl = scriptPointer,
                AutoLogonIfChallenged = 0
            };
            // The first lookup offers no logon credentials; a login failure is
            // asked once more with them when MayRetryWithSignIn allows it.
            var found = WinHttp.WinHttpGetProxyForUrl(session, url.AbsoluteUri, ref options, out var info);
            // The error code must be read immediately after the failing call, before any other
            // P/Invoke overwrites it.
            var error = found ? 0 : Marshal.GetLastPInvokeError();
            var retried = !found && MayRetryWithSignIn(user, error);
            if (retried)
            {
                options.AutoLogonIfChallenged = 1;
                found = WinHttp.WinHttpGetProxyForUrl(session, url.AbsoluteUri, ref options, out info);
                error = found ? 0 : Marshal.GetLastPInvokeError();
            }

            if (found)
            {
                // The bypass string is taken only to dispose of it; its value is not used.
                var list = WinHttp.TakeString(info.Proxy); WinHttp.TakeString(info.ProxyBypass);
                if (info.AccessType == WinHttp.WinHttpAccessTypeNamedProxy && list is not null)
                {
                    // At most eight distinct valid entries are reported. A list in which no entry
                    // passes validation counts as direct.
                    var proxies = ProxyEntries(list).Select(e => e.Server).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
                    return proxies.Count > 0
                        ? new ProxyReply(ProxyResolutionOutcome.Proxy, proxies, null)
                        : new ProxyReply(ProxyResolutionOutcome.Direct, [], null);
                }
                return new ProxyReply(ProxyResolutionOutcome.Direct, [], null);
            }

            switch (error)
            {
                // This case must stay before the unconditional login-failure case: a failure after
                // the signed-in retry means sign-in is needed, while one without a retry means the
                // script demanded authentication that was never offered.
                case WinHttp.ErrorWinHttpLoginFailure when retried:
                    return new ProxyReply(ProxyResolutionOutcome.ScriptSignInRefused, [], $"WinHTTP error {error}");
                case WinHttp.ErrorWinHttpLoginFailure:
                    return new ProxyReply(ProxyResolutionOutcome.ScriptSignInWithheld, [], $"WinHTTP error {error}");
                case ErrorAutoDetectionFailed when user.AutoConfigUrl is null:
                    // Auto-detection found no script; the caller falls back to the manual settings.
                    return null;
                case WinHttp.ErrorWinHttpUnableToDownloadScript:
                    return new ProxyReply(ProxyResolutionOutcome.ScriptDownloadFailed, [], $"WinHTTP error {error}");
                case WinHttp.ErrorWinHttpBadAutoProxyScript:
                    return new ProxyReply(ProxyResolutionOutcome.ScriptFailed, [], $"WinHTTP error {error}");
                default:
                    return new ProxyReply(ProxyResolutionOutcome.Error, [], $"WinHTTP error {error}");
            }
        }
        finally
        {
            if (scriptPointer != IntPtr.Zero) Marshal.FreeHGlobal(scriptPointer);
            // Runs on every path, including the early returns inside the switch, so neither the
            // script string nor the session handle leaks.
            WinHttp.WinHttpCloseHandle(session);
        }
    }

    /// <summary>
    /// Logon credentials are offered only after the silent lookup failed with a
    /// login failure, and only to a script the user configured – never to one
    /// found by automatic discovery, which anyone on the network could serve.
    /// </summary>
    internal static bool MayRetryWithSignIn(UserSettings user, int error)
        => error == WinHttp.ErrorWinHttpLoginFailure && !user.AutoDetect && user.AutoConfigUrl is not null;

    private static UserSettings? ReadUser()
    {
        // The supported API returns the current user's Internet settings.
        if (!WinHttp.WinHttpGetIEProxyConfigForCurrentUser(out var config))
            return null;
        // Blank values become null. The script address is trimmed, but the proxy and bypass
        // strings are kept raw for the parsers.
        var autoConfigUrl = WinHttp.TakeString(config.AutoConfigUrl);
        var proxy = WinHttp.TakeString(config.Proxy);
        var bypass = WinHttp.TakeString(config.ProxyBypass);
        return new UserSettings(config.AutoDetect != 0,
            string.IsNullOrWhiteSpace(autoConfigUrl) ? null : autoConfigUrl.Trim(),
            string.IsNullOrWhiteSpace(proxy) ? null : proxy,
            string.IsNullOrWhiteSpace(bypass) ? null : bypass);
    }

    private static string? ReadMachine()
    {
        var ok = WinHttp.WinHttpGetDefaultProxyConfiguration(out var info);
        if (!ok) return null;
        var list = WinHttp.TakeString(info.Proxy); WinHttp.TakeString(info.ProxyBypass);
        // Direct or default access yields null, as does a named proxy whose entries all fail
        // validation.
        if (info.AccessType != WinHttp.WinHttpAccessTypeNamedProxy || list is null) return null;
        var entries = ProxyEntries(list).Select(e => e.Server).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Published as a single comma-separated string, for example "proxy:8080, backup:3128".
        return entries.Count == 0 ? null : string.Join(", ", entries);
    }

    /// <summary>
    /// "[scheme=]host:port" entries, with credentials removed before parsing so
    /// no value can survive inside an unparsed remainder.
    /// </summary>
    internal static IEnumerable<(string? Scheme, string Server)> ProxyEntries(string setting)
    {
        // Stripping happens on the whole setting before splitting, so credentials are gone even
        // from entries that later fail validation.
        var stripped = StripCredentials(setting);
        foreach (var part in Split(stripped).Take(MaxListEntries))
        {
            var equals = part.IndexOf('=', StringComparison.Ordinal);
            var authority = part.IndexOf("://", StringComparison.Ordinal);
            var named = equals > 0 && (authority < 0 || equals < authority);
            string? scheme = named ? part[..equals].Trim().ToLowerInvariant() : null;
            var server = SanitizeServer(named ? part[(equals + 1)..] : part);
            if (IsHostAndPort(server)) yield return (scheme, server);
        }
    }

    /// <summary>
    /// Removes the userinfo before each '@', back to the start of its authority
    /// or of its "scheme=" entry, so no credentials reach logs and diagnostics.
    /// </summary>
    internal static string StripCredentials(string setting)
    {
        var value = setting;
        for (var at = value.IndexOf('@', StringComparison.Ordinal); at >= 0; at = value.IndexOf('@', StringComparison.Ordinal))
        {
            // The cut starts after the nearest of the last "://", '=' or entry separator before the
            // '@'. For example, "http=user:pw@proxy:80" becomes "http=proxy:80", and
            // "http=web:80;user:pw@proxy:80" keeps its first entry. Every pass removes one '@', so
            // the loop ends.
            var authorityStart = value.LastIndexOf("://", at, StringComparison.Ordinal);
            var valueStart = value.LastIndexOf('=', at);
            var entryStart = value.LastIndexOfAny(EntrySeparators, at);
            var start = Math.Max(Math.Max(authorityStart >= 0 ? authorityStart + 3 : 0, valueStart >= 0 ? valueStart + 1 : 0), entryStart + 1);
            value = value[..start] + value[(at + 1)..];
        }
        return value;
    }

    internal static string? ProxyFor(Uri url, string setting)
    {
        foreach (var (scheme, server) in ProxyEntries(setting))
            if (scheme == url.Scheme || scheme is null) return server;
        return null;
    }

    internal static bool IsBypassed(Uri url, string? bypass)
    {
        if (bypass is null) return false;
        var host = url.IdnHost;
        foreach (var raw in Split(bypass).Take(MaxListEntries))
        {
            if (raw.Equals("<local>", StringComparison.OrdinalIgnoreCase))
            {
                // "<local>" matches only dotless host names and otherwise moves on to the next
                // entry.
                if (!host.Contains('.', StringComparison.Ordinal)) return true;
                continue;
            }
            // Entries may carry a scheme and a port, and "*" wildcards in the host.
            var server = SanitizeServer(raw.Contains("://", StringComparison.Ordinal) ? raw : "x://" + raw);
            var colon = server.LastIndexOf(':');
            // A trailing port is dropped unless the entry ends with ']', which marks a bracketed
            // IPv6 host with no port.
            var hostPattern = colon > 0 && !server.EndsWith(']') ? server[..colon] : server;
            // Only '*' becomes a wildcard; everything else matches literally. For example,
            // "*.corp.example:8080" becomes ^.*\.corp\.example$, which matches "a.corp.example".
            var expression = "^" + System.Text.RegularExpressions.Regex.Escape(hostPattern)
                .Replace("\\*", ".*", StringComparison.Ordinal) + "$";
            try
            {
                // An empty pattern is skipped, since it would otherwise match only an empty host.
                // The 50 ms limit bounds each match.
                if (hostPattern.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(host, expression,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(50)))
                    return true;
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                // A pattern that fails to match in time does not bypass.
            }
        }
        return false;
    }

    /// <summary>
    /// hostname[:port], ip[:port] or [ipv6][:port], limited to characters that
    /// are safe to show and to pass on.
    /// </summary>
    internal static bool IsHostAndPort(string value)
    {
        // The length cap and the character whitelist below restrict which entries are shown and
        // returned.
        if (value.Length == 0 || value.Length > 260) return false;
        var host = value;
        if (value.StartsWith('['))
        {
            var end = value.IndexOf(']');
            if (end > 0)
            {
                host = value[1..end];
                var tail = value[(end + 1)..];
                // A bracketed value must hold a parseable IP address and may only be followed by
                // ":port". Text after ']' without a colon rejects the entry.
                return System.Net.IPAddress.TryParse(host, out _) && (tail.Length == 0 || (tail[0] == ':' && IsPort(tail[1..])));
            }
        }
        var separator = value.LastIndexOf(':');
        if (separator >= 0)
        {
            // A trailing colon must introduce a valid port, so "host:" and "host:abc" are
            // rejected. Unbracketed IPv6 such as "::1" fails because the remaining host ":" has a
            // disallowed character.
            if (!IsPort(value[(separator + 1)..])) return false;
            host = value[..separator];
        }
        return host.Length > 0 && host.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '*' or '_');
    }

    private static bool IsPort(string text)
        => text.Length is > 0 and <= 5 && text.All(char.IsAsciiDigit)
           && int.Parse(text, CultureInfo.InvariantCulture) is > 0 and <= 65535;

    /// <summary>Scheme, host and path only. The query string may carry tokens, so it is never published.</summary>
    internal static string SanitizeUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || !parsed.IsAbsoluteUri)
            return "(an address that could not be read)";
        return parsed.Scheme + "://" + parsed.Authority + parsed.AbsolutePath;
    }

    internal static string SanitizeServer(string server)
    {
        var value = server.Trim();
        var authority = value.IndexOf("://", StringComparison.Ordinal);
        if (authority >= 0) value = value[(authority + 3)..];
        var at = value.LastIndexOf('@');
        if (at >= 0) value = value[(at + 1)..];
        var end = value.IndexOfAny(['/', '?', '#']);
        if (end >= 0) value = value[..end];
        return value.Trim();
    }

    /// <summary>What separates the entries of a proxy or bypass list.</summary>
    private static readonly char[] EntrySeparators = [';', ' ', '\t', '\r', '\n'];

    private static string[] Split(string value)
        => value.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Only these three variables count when Read reports whether an environment proxy is set.
    /// </summary>
    private static readonly string[] EnvironmentVariables = ["HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY"];

    private static readonly (string Prefix, string Scheme, ushort Port)[] EnvironmentSchemes =
        [("http://", "http", 80), ("https://", "https", 443), ("socks4://", "socks4", 1080), ("socks5://", "socks5", 1080), ("socks4a://", "socks4a", 1080)];

    /// <summary>
    /// The full set captured once by Choose: the proxy variables plus the NO_PROXY list and the CGI
    /// marker that suppresses HTTP_PROXY.
    /// </summary>
    private static readonly string[] EnvironmentNames =
        ["HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "NO_PROXY", "GATEWAY_INTERFACE"];

    /// <summary>
    /// Holds ReadUser's output, in which blank strings are already null and AutoConfigUrl is
    /// trimmed.
    /// </summary>
    internal sealed record UserSettings(bool AutoDetect, string? AutoConfigUrl, string? Proxy, string? Bypass);

    /// <summary>
    /// A proxy named by an environment variable, with the credentials it carries.
    /// </summary>
    internal sealed record EnvironmentProxy(Uri Proxy, NetworkCredential? Credential);
}
