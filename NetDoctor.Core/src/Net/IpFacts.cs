/*
 * Sorts IP addresses by family and scope and gives them one text form. Scope comes from fixed
 * IPNetwork ranges tested in a set order, so overlapping or unlisted ranges come out the same way
 * everywhere. Format, TryParse and Unzoned drop IPv6 scope identifiers, and Mask clears host bits.
 * With both, IsOnLink and PrefixContains can build an IPNetwork from any interface or advertised
 * address and test a peer against it.
 */
using System.Net;
using System.Net.Sockets;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Net;

/// <summary>
///     Address scope, family, text form — the small factual vocabulary every layer above agrees on, so a CGNAT
///     address is never reported as a public one in one screen and a private one in another.
/// </summary>
public static class IpFacts
{
    private static readonly IPNetwork Private10 = IPNetwork.Parse("10.0.0.0/8");
    private static readonly IPNetwork Private172 = IPNetwork.Parse("172.16.0.0/12");
    private static readonly IPNetwork Private192 = IPNetwork.Parse("192.168.0.0/16");
    /// <summary>
    /// Shared carrier space is tested after the private blocks and reported as its own scope.
    /// </summary>
    private static readonly IPNetwork SharedCgnat = IPNetwork.Parse("100.64.0.0/10");
    private static readonly IPNetwork LinkLocal4 = IPNetwork.Parse("169.254.0.0/16");
    private static readonly IPNetwork Loopback4 = IPNetwork.Parse("127.0.0.0/8");

    private static readonly IPNetwork UniqueLocal6 = IPNetwork.Parse("fc00::/7");
    private static readonly IPNetwork LinkLocal6 = IPNetwork.Parse("fe80::/10");
    /// <summary>
    /// In ScopeOf, an IPv6 address outside loopback, link-local, unique-local and this block is
    /// Reserved.
    /// </summary>
    private static readonly IPNetwork Global6 = IPNetwork.Parse("2000::/3");

    /// <summary>Which family an address belongs to; an IPv4-mapped form is IPv4.</summary>
    public static IpFamily FamilyOf(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Any family other than plain IPv6 counts as IPv4, including an IPv4-mapped form such as
        // ::ffff:10.0.0.1.
        return address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv4MappedToIPv6
            ? IpFamily.IPv6
            : IpFamily.IPv4;
    }

    /// <summary>The socket address family for a family flavour.</summary>
    public static AddressFamily ToAddressFamily(IpFamily family) =>
        family is IpFamily.IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;

    /// <summary>The normal text form: IPv4-mapped addresses unmapped, scope identifiers dropped.</summary>
    public static string Format(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
        {
            address = new IPAddress(address.GetAddressBytes());
        }

        return address.ToString();
    }

    /// <summary>
    ///     Parses an address literal, dropping any scope identifier after '%'; <see langword="null" /> when the text
    ///     is not an address (see <see cref="TryParseWithZone" /> for when a local source may add a scope).
    /// </summary>
    public static IPAddress TryParse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Everything from the first '%' on is cut, so "fe80::1%eth0" parses as fe80::1. The zone
        // text itself is never checked.
        var zone = text.IndexOf('%', StringComparison.Ordinal);
        if (!IPAddress.TryParse(zone >= 0 ? text[..zone] : text, out var address))
        {
            return null;
        }

        return address;
    }

    /// <summary>
    ///     Like <see cref="TryParse" />, but an IPv6 link-local address gets <paramref name="interfaceIndex" /> as its
    ///     scope, since only that interface reaches it.
    /// </summary>
    public static IPAddress TryParseWithZone(string text, int interfaceIndex)
    {
        var parsed = TryParse(text);
        // Only link-local IPv6 gets the index as its scope. IPv4, other IPv6 and unparsable text
        // come back just as TryParse returned them.
        return parsed is not null
            && parsed.AddressFamily == AddressFamily.InterNetworkV6
            && LinkLocal6.Contains(parsed)
                ? new IPAddress(parsed.GetAddressBytes(), interfaceIndex)
                : parsed;
    }

    /// <summary>Where on the network an address belongs, judged by its range.</summary>
    public static AddressScope ScopeOf(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return Loopback4.Contains(address)
                ? AddressScope.Loopback
                : LinkLocal4.Contains(address)
                    ? AddressScope.LinkLocal
                    : Private10.Contains(address) || Private172.Contains(address) || Private192.Contains(address)
                        ? AddressScope.Private
                        : SharedCgnat.Contains(address)
                            ? AddressScope.SharedCarrierNat
                            : address.GetAddressBytes()[0] is >= 224 or 0
                                ? AddressScope.Reserved
                                : AddressScope.Global;
        }

        // Multicast ff00::/8 and the unspecified :: fall outside every listed range, so both end
        // as Reserved.
        return address.Equals(IPAddress.IPv6Loopback)
            ? AddressScope.Loopback
            : LinkLocal6.Contains(address)
                ? AddressScope.LinkLocal
                : UniqueLocal6.Contains(address)
                    ? AddressScope.UniqueLocal
                    : Global6.Contains(address)
                        ? AddressScope.Global
                        : AddressScope.Reserved;
    }

    /// <summary>
    ///     Whether an address can be used: not link-local, loopback or reserved, and in one of the first two
    ///     states.
    /// </summary>
    public static bool IsUsable(IpAddressInfo address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Private, shared carrier, unique-local and global addresses pass the scope test. The
        // state must then be Unknown or Preferred.
        return address.Scope is not (AddressScope.LinkLocal or AddressScope.Loopback or AddressScope.Reserved)
               && address.State is AddressState.Unknown or AddressState.Preferred;
    }

    /// <summary>
    ///     Whether a peer at <paramref name="address" /> is reachable directly off this interface rather than
    ///     through a gateway. A family mismatch or an impossible prefix length is never on-link.
    /// </summary>
    public static bool IsOnLink(IPAddress address, IPAddress interfaceAddress, int prefixLength)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(interfaceAddress);

        // The families must match exactly, so an IPv4-mapped IPv6 peer is never on-link with an
        // IPv4 interface.
        if (address.AddressFamily != interfaceAddress.AddressFamily)
        {
            return false;
        }

        var maximum = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (prefixLength < 0 || prefixLength > maximum)
        {
            return false;
        }

        try
        {
            var network = new IPNetwork(Mask(interfaceAddress, prefixLength), prefixLength);
            return network.Contains(Unzoned(address));
        }
        catch (ArgumentException)
        {
            // A network the constructor rejects counts as not on-link rather than as an error.
            return false;
        }
    }

    /// <summary>A prefix in slash notation, such as "100.64.0.0/10".</summary>
    public static string FormatPrefix(IPAddress prefix, int length) => $"{Format(prefix)}/{length}";

    /// <summary>
    ///     Whether <paramref name="address" /> falls inside the network an advertised prefix denotes, compared as
    ///     networks rather than addresses, since the prefix may carry host bits.
    /// </summary>
    public static bool PrefixContains(
        IPAddress prefix,
        int length,
        IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentNullException.ThrowIfNull(address);
        if (prefix.AddressFamily != address.AddressFamily)
        {
            return false;
        }

        try
        {
            // Unlike IsOnLink, the length is not range-checked first. A length above the family's
            // maximum, such as 33 for IPv4, makes the IPNetwork constructor throw, and the catch
            // turns that into false.
            var network = new IPNetwork(Mask(prefix, length), length);
            return network.Contains(Unzoned(address));
        }
        catch (ArgumentException)
        {
            return false; // a length no network of this family has
        }
    }

    /// <summary>Whether the address is missing or one of the unspecified addresses, IPv4 or IPv6.</summary>
    public static bool IsUnspecified(this IPAddress address) =>
        address is null || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    /// <summary>An IPv6 address without its scope identifier.</summary>
    private static IPAddress Unzoned(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0
            ? new IPAddress(address.GetAddressBytes())
            : address;

    /// <summary>The network an address/prefix pair belongs to, as an address of the same family.</summary>
    private static IPAddress Mask(IPAddress address, int prefixLength)
    {
        var bytes = Unzoned(address).GetAddressBytes();
        for (var bit = prefixLength; bit < bytes.Length * 8; bit++)
        {
            // 0x80 >> (bit % 8) picks the bit within the byte, counting from its most significant
            // end.
            bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
        }

        return new IPAddress(bytes);
    }
}
