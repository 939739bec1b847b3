/*
 * Turns raw measurements and enum values into English fragments that other engine code splices
 * into diagnosis sentences. Every number passes through string.Create with
 * CultureInfo.InvariantCulture, so digits and the decimal point read the same whatever the
 * machine's regional settings. The methods keep no state and never call each other, so they can be
 * used in any order; only Name and Address rely on DisplayText.Escape and IpFacts.Format.
 * Thresholds avoid awkward rounding: Ms sends 999.5 ms and above to seconds, so 999.7 becomes "1
 * s" rather than "1000 ms". Enum values without their own wording fall back to a generic word such
 * as "network" or "failed".
 */
using System.Globalization;
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;

namespace NetDoctor.Core.Engine;

/// <summary>
/// Formatting for sentences shown to a person.
///
/// Localizing later means replacing what is in these strings, not hunting down where they were built.
/// </summary>
internal static class Text
{
    /// <summary>How long a round trip took, in the engine's style — one decimal under 10 milliseconds.</summary>
    public static string Ms(double? milliseconds) => milliseconds switch
    {
        null => "an unknown time",
        < 1.0 => "under 1 ms",
        < 10.0 => string.Create(CultureInfo.InvariantCulture, $"{milliseconds.Value:0.#} ms"),
        < 999.5 => string.Create(CultureInfo.InvariantCulture, $"{milliseconds.Value:0} ms"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{milliseconds.Value / 1000:0.#} s")
    };

    /// <summary>One sentence: how many echo requests went unanswered out of how many were sent.</summary>
    public static string LossOf(LatencyStatistics stats)
    {
        // Guards the dereference on the next line, so a missing statistics object throws
        // ArgumentNullException here at the call rather than somewhere inside the formatting.
        ArgumentNullException.ThrowIfNull(stats);
        // The lost count is not stored anywhere but worked out as Sent minus Received, so a run
        // with Sent 10 and Received 7 comes out as "3 of 10".
        return string.Create(CultureInfo.InvariantCulture, $"{stats.Sent - stats.Received} of {stats.Sent}");
    }

    /// <summary>The length of a test, the way a person would say it.</summary>
    public static string Seconds(TimeSpan duration) =>
        string.Create(CultureInfo.InvariantCulture, $"{duration.TotalSeconds:0.#} seconds");

    /// <summary>A percentage with at most one decimal.</summary>
    public static string Percent(double value) => string.Create(CultureInfo.InvariantCulture, $"{value:0.#}%");

    /// <summary>A plain number — for example coordinates or coverage.</summary>
    public static string Number(double value) => string.Create(CultureInfo.InvariantCulture, $"{value:0.#}");

    /// <summary>
    /// Joins a count to what it counts, with the English plural applied.
    ///
    /// The handful of places that hard-coded "resolver(s)" or a count followed by "s" would not read well once
    /// translated — a language is free to have several plural forms. Asking for the plural by word is the smallest
    /// step towards not assuming English has exactly two.
    /// </summary>
    public static string Count(int count, string singular, string? plural = null)
    {
        // Only a count of exactly 1 takes the singular, so zero and negative counts read as
        // plural: Count(0, "resolver") gives "0 resolvers". With no plural argument a plain "s" is
        // appended, so a word like "address" needs its plural passed in, as in Count(2, "address",
        // "addresses") giving "2 addresses".
        return string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? singular : (plural ?? singular + "s"))}");
    }

    /// <summary>A byte count in the engine's style — up to two decimals for gigabytes, one for megabytes and kilobytes, plain bytes below a kilobyte.</summary>
    public static string Bytes(long bytes) => bytes switch
    {
        >= 1_000_000_000 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_000_000_000.0:0.##} GB"),
        >= 1_000_000 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_000_000.0:0.#} MB"),
        >= 1_000 => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_000.0:0.#} kB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes} bytes")
    };

    /// <summary>A rate in megabits per second, one decimal — "850 Mbit/s", "94.1 Mbit/s".</summary>
    public static string Mbps(double value) => string.Create(CultureInfo.InvariantCulture, $"{value:0.#} Mbit/s");

    /// <summary>An adapter's name in the single quotes the rest of the sentences use; said plainly when it has none.</summary>
    public static string Name(NetworkAdapter? adapter) =>
        adapter is null ? "an unknown adapter" : $"'{DisplayText.Escape(adapter.Name, 80)}'";

    /// <summary>A name in the single quotes the rest of the sentences use; said plainly when it has none.</summary>
    public static string Name(string? name) =>
        name == null ? "an unknown adapter" : $"'{DisplayText.Escape(name, 80)}'";

    /// <summary>An address, with an IPv6 zone id said as the word it means rather than the character the OS uses.</summary>
    public static string Address(IPAddress address) => IpFacts.Format(address);

    /// <summary>What a kind of adapter is, in the words used when saying there are no <c>other</c> ones left to try.</summary>
    public static string Kind(AdapterKind kind) => kind switch
    {
        AdapterKind.Ethernet => "Ethernet",
        AdapterKind.Wireless => "Wi-Fi",
        AdapterKind.Cellular => "mobile broadband",
        AdapterKind.Vpn => "VPN",
        AdapterKind.VirtualSwitch => "virtual switch",
        AdapterKind.TransitionTunnel => "IPv6 transition tunnel",
        AdapterKind.Bluetooth => "Bluetooth",
        AdapterKind.Loopback => "loopback",
        _ => "network"
    };

    /// <summary>The name of an address family.</summary>
    public static string Family(IpFamily family) => family == IpFamily.IPv6 ? "IPv6" : "IPv4";

    /// <summary>A DNS name with its trailing dot — "corp.example" becomes "corp.example.".</summary>
    public static string WithDot(string name) => name.EndsWith('.') ? name : name + ".";

    /// <summary>A list of items with an "and" before the last one — "Ethernet and Wi-Fi".</summary>
    public static string List(IEnumerable<string> items)
    {
        // Copies the sequence once, so a lazy enumerable is walked a single time and the result
        // can then be measured and indexed from the end.
        var array = items.ToArray();
        // All items but the last are comma-joined and "and" goes before the last with no comma
        // ahead of it: three items give "Ethernet, Wi-Fi and VPN", two give "Ethernet and Wi-Fi",
        // one comes back unchanged, and an empty sequence yields an empty string the caller must
        // allow for.
        return array.Length switch
        {
            0 => string.Empty,
            1 => array[0],
            _ => string.Join(", ", array[..^1]) + " and " + array[^1]
        };
    }

    /// <summary>A list of items with an "or" before the last one — "Ethernet or Wi-Fi".</summary>
    public static string Either(IEnumerable<string> items)
    {
        // Materialises the sequence once for the same reason as in List, so it is enumerated only
        // a single time.
        var array = items.ToArray();
        // Mirrors List with "or" in place of "and": ["Ethernet", "Wi-Fi", "VPN"] gives "Ethernet,
        // Wi-Fi or VPN", and an empty sequence again yields an empty string.
        return array.Length switch
        {
            0 => string.Empty,
            1 => array[0],
            _ => string.Join(", ", array[..^1]) + " or " + array[^1]
        };
    }

    /// <summary>A reachability result as one short past-tense fragment.</summary>
    public static string Outcome(ReachabilityOutcome outcome) => outcome switch
    {
        ReachabilityOutcome.Reached => "replied",
        // Reaching a port and reaching a computer are not the same thing — the two words carry that difference.
        ReachabilityOutcome.Refused => "refused the connection (so it is reachable)",
        // The silence that follows is the whole finding, so the word carries it; saying which port is left to the sentence around it.
        ReachabilityOutcome.NoReply => "did not reply",
        ReachabilityOutcome.Unreachable => "was reported unreachable",
        ReachabilityOutcome.NoRoute => "could not be sent (no route)",
        ReachabilityOutcome.BlockedLocally => "was blocked by this computer's firewall or security software",
        _ => "failed"
    };

    /// <summary>A name-resolution result as one short past-tense fragment.</summary>
    public static string Outcome(DnsOutcome outcome) => outcome switch
    {
        DnsOutcome.Answered => "answered",
        DnsOutcome.NoRecords => "answered that the name has no record of that type",
        DnsOutcome.NameNotFound => "answered that the name does not exist",
        DnsOutcome.ServerFailure => "answered with a server failure",
        DnsOutcome.Refused => "refused the query",
        DnsOutcome.TimedOut => "did not answer in time",
        DnsOutcome.NetworkError => "could not be reached",
        _ => "failed"
    };
}
