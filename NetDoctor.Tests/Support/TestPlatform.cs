/*
 * The test INetworkPlatform: a network that answers from data each test sets. By default it is a
 * healthy home network (one Ethernet adapter, gateway 192.168.1.1, which is also the DNS server)
 * whose probes all succeed; a test replaces the configuration or any of the answer functions. Its
 * clock is virtual: a delay moves time forward at once, so sampling windows take no real time.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Tests.Support;

/// <summary>
/// Each INetworkPlatform probe method records its argument through Reply and then returns what the
/// matching settable function gives, so a test changes one kind of answer by assigning a new
/// function before it runs the engine.
/// </summary>
internal sealed class TestPlatform : INetworkPlatform
{
    public static readonly IPAddress Gateway = IPAddress.Parse("192.168.1.1");
    public static readonly IPAddress Source = IPAddress.Parse("192.168.1.10");

    public TestClock TestClock { get; } = new();
    public IDiagnosticClock Clock => TestClock;

    public PlatformConfiguration? Configuration { get; set; } = Home();
    /// <summary>
    /// The gateway answers in 2 ms and every other target in 20 ms, so the first hop looks nearer
    /// than any farther target.
    /// </summary>
    public Func<PingProbe, ProbeReply?> Ping { get; set; } = probe => new ProbeReply(ReachabilityOutcome.Reached, probe.Target.Equals(Gateway) ? 2 : 20);
    public Func<TcpProbe, ProbeReply?> Connect { get; set; } = _ => new ProbeReply(ReachabilityOutcome.Reached, 20);
    public Func<DnsProbe, DnsReply?> Dns { get; set; } = Answer;
    public Func<Uri, ProxyReply?> Proxy { get; set; } = _ => new ProxyReply(ProxyResolutionOutcome.Direct, []);
    public Func<HttpProbe, HttpReply?> Http { get; set; } = Expected;
    /// <summary>
    /// A load moves at most 8,000,000 bytes over 2000 ms; for example, a probe with MaxBytes
    /// 3,000,000 reports 3,000,000 bytes.
    /// </summary>
    public Func<LoadProbe, LoadReply?> Transfer { get; set; } = probe => new LoadReply(Math.Min(probe.MaxBytes, 8_000_000), 2000, LoadStopReason.Completed);

    /// <summary>Every probe the engine sent, in order.</summary>
    public List<object> Sent { get; } = new();

    public static NetDoctorEngine Engine(TestPlatform platform) => new(platform);

    /// <summary>
    /// Extra adapters come after the Ethernet one. The single default route uses interface index 5,
    /// which matches Ethernet's default index. CapturedUtc is real wall-clock time, not TestClock
    /// time.
    /// </summary>
    public static PlatformConfiguration Home(params AdapterFacts[] more) => new()
    {
        CapturedUtc = DateTimeOffset.UtcNow,
        Adapters = [Ethernet(), .. more],
        Routes = [new RouteFacts { Prefix = IPAddress.Any, PrefixLength = 0, NextHop = Gateway, InterfaceIndex = 5, RouteMetric = 25 }],
        Proxy = new ProxyConfiguration { UserSettingsRead = true },
    };

    /// <summary>
    /// A second adapter needs its own id, index and address, but its gateway and DNS server are
    /// always the shared Gateway.
    /// </summary>
    public static AdapterFacts Ethernet(string id = "{E7}", int index = 5, string name = "Ethernet", string address = "192.168.1.10") => new()
    {
        Id = id, InterfaceIndex = index, Name = name, Description = "Intel(R) Ethernet Connection", InterfaceType = 6, PhysicalMedium = 14,
        IsHardware = true, ConnectorPresent = true, OperationalState = OperationalState.Up, MediaConnected = true,
        IPv4 = new IpConfiguration
        {
            Family = IpFamily.IPv4,
            Addresses = [new IpAddressInfo { Address = address, PrefixLength = 24, Origin = AddressOrigin.Dhcp, State = AddressState.Preferred, Scope = AddressScope.Private }],
            Gateways = [Gateway.ToString()],
            DnsServers = [Gateway.ToString()],
        },
    };

    /// <summary>A DNS answer with the documented addresses of the catalogue's test names.</summary>
    public static DnsReply? Answer(DnsProbe probe)
    {
        // The name match ignores case, so a probe for a catalogue name in any casing gets that
        // name's expected addresses.
        var known = ProbeCatalog.SystemTestNames.FirstOrDefault(n => string.Equals(n.Name, probe.Name, StringComparison.OrdinalIgnoreCase));
        IReadOnlyList<IPAddress> answers = known is { } name && name.Expected(probe.Type).Count > 0
            ? name.Expected(probe.Type)
            : [IPAddress.Parse(probe.Type == DnsRecordType.A ? "192.0.2.80" : "2001:db8::80")];
        return new DnsReply(DnsOutcome.Answered, answers, 12);
    }

    /// <summary>The answer each catalogue web check expects.</summary>
    public static HttpReply? Expected(HttpProbe probe)
    {
        // The IPv6 check is appended so that its URL is matched too. A URL found in neither list
        // gets status 200 and an empty body prefix.
        var check = ProbeCatalog.GeneralWebChecks.Append(ProbeCatalog.MicrosoftIpv6).FirstOrDefault(c => c.Url == probe.Url);
        return new HttpReply { Failure = HttpFailure.None, StatusCode = check?.ExpectedStatus ?? 200, BodyPrefix = check?.ExpectedBodyPrefix ?? "", ElapsedMs = 40 };
    }

    public Task<PlatformConfiguration?> ReadConfigurationAsync(bool includeWirelessDetails, CancellationToken cancellationToken) =>
        Task.FromResult(Configuration);

    /// <summary>
    /// Only IPv4 destinations get a route. A null interface index takes the first adapter. A
    /// private-scope destination is on-link (no next hop), and any other goes through Gateway. The
    /// source is the adapter's first IPv4 address, so the adapter needs at least one.
    /// </summary>
    public RouteDecision? FindRoute(IPAddress destination, int? interfaceIndex) =>
        destination.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && Configuration?.Adapters.FirstOrDefault(a => interfaceIndex is null || a.InterfaceIndex == interfaceIndex) is { } adapter
            ? new RouteDecision { InterfaceIndex = adapter.InterfaceIndex, NextHop = IpFacts.ScopeOf(destination) == AddressScope.Private ? null : Gateway, SourceAddress = IPAddress.Parse(adapter.IPv4.Addresses[0].Address) }
            : null;

    public NeighborEntry FindNeighbor(IPAddress address, int interfaceIndex) => new(NeighborState.Reachable, true);

    /// <summary>
    /// The counters never change, so any before-and-after difference is zero.
    /// </summary>
    public InterfaceCounters? ReadCounters(int interfaceIndex) => new(1000, 1000);

    public Task<ProbeReply?> PingAsync(PingProbe probe, CancellationToken cancellationToken) => Reply(probe, Ping);

    public Task<ProbeReply?> ConnectAsync(TcpProbe probe, CancellationToken cancellationToken) => Reply(probe, Connect);

    public Task<DnsReply?> QueryDnsAsync(DnsProbe probe, CancellationToken cancellationToken) => Reply(probe, Dns);

    public Task<ProxyReply?> ResolveProxyAsync(Uri url, CancellationToken cancellationToken) => Reply(url, Proxy);

    public Task<HttpReply?> SendHttpAsync(HttpProbe probe, CancellationToken cancellationToken) => Reply(probe, Http);

    public async Task<LoadReply?> TransferAsync(LoadProbe probe, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        var reply = await Reply(probe, Transfer);
        // The transfer lasts its duration on the virtual clock, which the sampling beside it moves
        // forward; it moves the clock itself only when nothing else has for a while.
        var start = TestClock.Now;
        // Progress comes in quarters. For 2000 ms and 8,000,000 bytes, the steps fall due at 500,
        // 1000, 1500 and 2000 ms and report 2,000,000, 4,000,000, 6,000,000 and 8,000,000 bytes. A
        // null reply skips the loop.
        for (var step = 1; step <= 4 && reply is not null; step++)
        {
            var due = start + TimeSpan.FromMilliseconds(reply.DurationMs * step / 4);
            // This waits up to 200 real 5 ms delays for other code to reach the due time before
            // the transfer forces it.
            for (var wait = 0; TestClock.Now < due && wait < 200; wait++)
            {
                await Task.Delay(5, cancellationToken);
            }
            // When the clock is already past due, this delay is not positive, so time does not
            // move but due timeouts still fire.
            TestClock.Advance(due - TestClock.Now);
            progress?.Report(reply.BytesTransferred * step / 4);
        }
        return reply;
    }

    /// <summary>
    /// The probe is recorded before the answer function runs, so it appears in Sent even when that
    /// function throws. The throw is synchronous, not a faulted task.
    /// </summary>
    private Task<T?> Reply<TProbe, T>(TProbe probe, Func<TProbe, T?> answer) where TProbe : notnull
    {
        // Probes can run concurrently, and List is not thread-safe.
        lock (Sent)
        {
            Sent.Add(probe);
        }
        return Task.FromResult(answer(probe));
    }
}

/// <summary>Virtual time: Delay moves the clock forward and fires the timeout sources it passes.</summary>
internal sealed class TestClock : IDiagnosticClock
{
    /// <summary>
    /// Pending timeout sources with their virtual due times. Locking this list also guards _now.
    /// </summary>
    private readonly List<(TimeSpan Due, CancellationTokenSource Source)> _timeouts = new();
    private TimeSpan _now;

    /// <summary>
    /// A fixed instant plus virtual elapsed time, so wall-clock readings are the same in every run.
    /// </summary>
    public DateTimeOffset UtcNow => new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero) + Now;

    public TimeSpan Now { get { lock (_timeouts) return _now; } }

    /// <summary>
    /// Timestamps are virtual ticks. A timestamp taken at 1 s, followed by Delay(250 ms), gives 250
    /// ms from GetElapsedTime.
    /// </summary>
    public long GetTimestamp() => Now.Ticks;

    public TimeSpan GetElapsedTime(long startingTimestamp) => Now - TimeSpan.FromTicks(startingTimestamp);

    public async Task Delay(TimeSpan delay, CancellationToken cancellationToken)
    {
        // A caller that is already cancelled does not move the clock.
        cancellationToken.ThrowIfCancellationRequested();
        Advance(delay);
        // Yielding lets other tasks run, including the work that was waiting for the time this
        // delay just passed.
        await Task.Yield();
        // Advancing may have fired the timeout source that owns this token, so cancellation is
        // checked again.
        cancellationToken.ThrowIfCancellationRequested();
    }

    public CancellationTokenSource CreateTimeoutSource(TimeSpan delay)
    {
        var source = new CancellationTokenSource();
        // The due time counts from the current virtual time. A source fires only when Advance
        // reaches that time, and a zero delay fires at the next Advance.
        lock (_timeouts) _timeouts.Add((_now + delay, source));
        return source;
    }

    public void Advance(TimeSpan delay)
    {
        List<CancellationTokenSource> due;
        lock (_timeouts)
        {
            // A zero or negative delay leaves time unchanged but still fires anything already due.
            if (delay > TimeSpan.Zero) _now += delay;
            due = _timeouts.Where(t => t.Due <= _now).Select(t => t.Source).ToList();
            _timeouts.RemoveAll(t => t.Due <= _now);
        }
        // Cancelling outside the lock lets registration callbacks read Now or add timeouts without
        // holding it.
        foreach (var source in due)
        {
            // A source its owner already disposed is skipped.
            try { source.Cancel(); } catch (ObjectDisposedException) { }
        }
    }
}
