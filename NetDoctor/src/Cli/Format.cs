/*
 * Turns measurements and enum values into the fixed English text of reports, always with the
 * invariant culture so decimal points don't vary with the machine's locale. Wrap breaks prose into
 * lines of at most Width characters, counting the indent, unless a single word is longer.
 */
using System.Globalization;
using NetDoctor.Core;
using NetDoctor.Contracts;

namespace NetDoctor.Cli;

internal static class Format
{
    internal const int Width = 100;

    /// <summary>
    /// Null gives "-". Below 10 ms one decimal is shown, otherwise none: 3.46 gives "3.5 ms" and
    /// 12.6 gives "13 ms", while 9.96 gives "10.0 ms" because the format is chosen before rounding.
    /// </summary>
    internal static string Ms(double? value) => value is { } v
        ? v.ToString(v < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " ms"
        : "-";

    /// <summary>
    /// The value is already in percent and is not scaled: 12.34 gives "12.3%".
    /// </summary>
    internal static string Percent(double value) => value.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Units step by 1000. For example, 999 gives "999 bytes", 1,500 gives "1.5 KB" and
    /// 1,234,000,000 gives "1.23 GB". Rounding can show 999,999 as "1000 KB", and negative values
    /// take the first arm.
    /// </summary>
    internal static string Bytes(long bytes) => bytes switch
    {
        < 1_000 => bytes.ToString(CultureInfo.InvariantCulture) + " bytes",
        < 1_000_000 => (bytes / 1_000.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        < 1_000_000_000 => (bytes / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / 1_000_000_000.0).ToString("0.##", CultureInfo.InvariantCulture) + " GB",
    };

    internal static string Seconds(TimeSpan duration) => duration.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s";

    internal static string Kind(ProbeKind kind) => kind switch
    {
        ProbeKind.IcmpEcho => "ICMP echo",
        ProbeKind.TcpConnect => "TCP connect",
        ProbeKind.DnsQuery => "DNS query",
        ProbeKind.HttpRequest => "HTTP request",
        ProbeKind.HttpsRequest => "HTTPS request",
        ProbeKind.LoadDownload => "load download",
        ProbeKind.LoadUpload => "load upload",
        _ => kind.ToString(),
    };

    internal static string Scope(ProbeScope scope) => scope switch
    {
        ProbeScope.LocalNetwork => "Your local network",
        ProbeScope.ConfiguredDnsServer => "Your configured DNS servers",
        ProbeScope.PublicEndpoint => "Public internet endpoints",
        ProbeScope.UserSpecified => "The endpoint you named",
        ProbeScope.ProxyInfrastructure => "Your proxy configuration",
        ProbeScope.LoadTest => "The loaded-latency test server",
        _ => scope.ToString(),
    };

    /// <summary>
    /// Unlisted values read "other" here and "origin unknown" below, unlike Kind, Scope and Area,
    /// which fall back to the enum name.
    /// </summary>
    internal static string KindName(AdapterKind kind) => kind switch
    {
        AdapterKind.Ethernet => "Ethernet",
        AdapterKind.Wireless => "Wi-Fi",
        AdapterKind.Cellular => "cellular",
        AdapterKind.Vpn => "VPN",
        AdapterKind.VirtualSwitch => "virtual switch",
        AdapterKind.TransitionTunnel => "IPv6 transition tunnel",
        AdapterKind.Bluetooth => "Bluetooth",
        AdapterKind.Loopback => "loopback",
        _ => "other",
    };

    internal static string OriginName(AddressOrigin origin) => origin switch
    {
        AddressOrigin.Manual => "manual",
        AddressOrigin.Dhcp => "DHCP",
        AddressOrigin.RouterAdvertisement => "router advertisement",
        AddressOrigin.SelfAssigned => "self-assigned",
        AddressOrigin.WellKnown => "well-known",
        AddressOrigin.Other => "other",
        _ => "origin unknown",
    };

    internal static string Area(ProblemArea area) => area switch
    {
        ProblemArea.None => "none",
        ProblemArea.ThisDevice => "this computer",
        ProblemArea.LocalNetwork => "local network",
        ProblemArea.Upstream => "beyond the router",
        ProblemArea.Dns => "DNS",
        ProblemArea.Vpn => "VPN",
        ProblemArea.Proxy => "proxy",
        ProblemArea.CaptivePortal => "captive portal",
        ProblemArea.RemoteDestination => "a particular destination",
        ProblemArea.Unknown => "not located",
        _ => area.ToString(),
    };

    /// <summary>
    /// A target containing a colon but no "://" is taken as an IPv6 address and bracketed: ("::1",
    /// 53) gives "[::1]:53", while ("example.com", 443) gives "example.com:443". Without a port the
    /// target is returned unchanged.
    /// </summary>
    internal static string Target(string target, int? port)
    {
        if (port is not { } value)
        {
            return target;
        }

        return target.Contains(':', StringComparison.Ordinal) && !target.Contains("://", StringComparison.Ordinal)
            ? FormattableString.Invariant($"[{target}]:{value}")
            : FormattableString.Invariant($"{target}:{value}");
    }

    /// <summary>
    /// Breaks prose at <see cref="Width"/>, indenting continuation lines.
    /// </summary>
    internal static IEnumerable<string> Wrap(string text, string indent, string? firstIndent = null)
    {
        var line = new System.Text.StringBuilder(firstIndent ?? indent);
        // Marks where words start after the indent, so a line holding only its indent never counts
        // as content.
        var start = line.Length;
        // Splitting on single spaces with RemoveEmptyEntries collapses runs of spaces; tabs and
        // newlines stay inside words.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Breaks only when the line already holds a word: a 95-character line plus a
            // 5-character word needs 101 and breaks. A word longer than Width is kept whole on its
            // own line.
            if (line.Length > start && line.Length + 1 + word.Length > Width)
            {
                yield return line.ToString();
                line.Clear().Append(indent);
                start = line.Length;
            }

            if (line.Length > start)
            {
                line.Append(' ');
            }

            line.Append(word);
        }

        // Empty or all-space text yields no lines.
        if (line.Length > start)
        {
            yield return line.ToString();
        }
    }
}
