/*
 * Records that pair an operator with its probe addresses and with the DNS answers a test name
 * should get.
 */
using System.Net;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Net;

/// <summary>An operator's probe addresses, one per family.</summary>
public sealed record PublicEndpoint(string Operator, IPAddress IPv4, IPAddress IPv6)
{
    /// <summary>
    /// Any family but IPv6 selects the IPv4 address.
    /// </summary>
    public IPAddress For(IpFamily family) => family is IpFamily.IPv6 ? IPv6 : IPv4;
}

/// <summary>A name with known expected answers for its A and AAAA records, belonging to one operator.</summary>
public sealed record DnsTestName(
    string Name,
    string Operator,
    IReadOnlyList<IPAddress> ExpectedA,
    IReadOnlyList<IPAddress> ExpectedAaaa)
{
    /// <summary>
    /// Any type but A selects the AAAA list.
    /// </summary>
    public IReadOnlyList<IPAddress> Expected(DnsRecordType type) =>
        type is DnsRecordType.A ? ExpectedA : ExpectedAaaa;
}
