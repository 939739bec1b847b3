/*
 * Fixes every timeout and measurement window of the engine as constants, so no probe waits without
 * a limit; gateway probes get the shortest waits, system DNS and HTTP the longest.
 */
namespace NetDoctor.Core.Engine;

/// <summary>
/// Every fixed timeout and measurement window of the engine. Bounded: the checker never waits forever.
/// </summary>
internal static class Timeouts
{
    /// <summary>An answer slower than this is reported as slow; it is not a failure.</summary>
    public const double SlowDnsMs = 1000;

    public static readonly TimeSpan GatewayIcmp = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan GatewayTcp = TimeSpan.FromSeconds(1.5);
    public static readonly TimeSpan ReferenceTcp = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan ReferenceIcmp = TimeSpan.FromSeconds(1.5);
    public static readonly TimeSpan DnsDirect = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DnsSystem = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Http = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan Sample = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A fixed 200 ms pause between attempts.
    /// </summary>
    public static readonly TimeSpan BetweenAttempts = TimeSpan.FromMilliseconds(200);
}
