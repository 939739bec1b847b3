/*
 * Checks what the ping and connect probes rest on without Windows: IcmpPinger's status codes and
 * TcpConnector's socket errors as outcomes, a bound ping with no source address ending before
 * anything is sent, and TunnelCheck's withholding
 * with an injected route lookup. The ICMP and route calls themselves are P/Invoke, and a TCP
 * probe's connect first sets a Windows-only socket control code (SocketBinding.SingleSyn), so
 * neither is tested here.
 */
using System.Net;
using System.Net.Sockets;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Windows;

namespace NetDoctor.Tests.Windows;

public sealed class ProbeClassificationTests
{
    [Theory]
    [InlineData(11010u, ReachabilityOutcome.NoReply)]
    [InlineData(11003u, ReachabilityOutcome.Unreachable)]
    [InlineData(11013u, ReachabilityOutcome.Unreachable)]
    [InlineData(1232u, ReachabilityOutcome.Unreachable)]
    [InlineData(1231u, ReachabilityOutcome.NoRoute)]
    [InlineData(5u, ReachabilityOutcome.BlockedLocally)]
    [InlineData(42u, ReachabilityOutcome.Error)]
    public void IcmpStatusesAreClassified(uint status, ReachabilityOutcome outcome) =>
        Assert.Equal(outcome, IcmpPinger.Classify(status));

    [Fact]
    public async Task ABoundPingWithNoSourceAddressEndsAsNoRoute()
    {
        (IPAddress, int)? asked = null;
        var probe = new PingProbe(IPAddress.Parse("::ffff:192.0.2.1"), TimeSpan.FromSeconds(1))
        {
            Binding = new ProbeBinding(7, IPAddress.Parse("fe80::1")),
        };

        var reply = await IcmpPinger.PingAsync(probe, (target, index) => { asked = (target, index); return null; }, CancellationToken.None);

        Assert.Equal(ReachabilityOutcome.NoRoute, reply!.Outcome);
        // The mapped target is asked about as IPv4, since the bound IPv6 source cannot send to it.
        Assert.Equal((IPAddress.Parse("192.0.2.1"), 7), asked);
    }

    [Theory]
    [InlineData(SocketError.ConnectionRefused, ReachabilityOutcome.Refused, 12.346)]
    [InlineData(SocketError.TimedOut, ReachabilityOutcome.NoReply, null)]
    [InlineData(SocketError.NetworkUnreachable, ReachabilityOutcome.NoRoute, null)]
    [InlineData(SocketError.HostUnreachable, ReachabilityOutcome.Unreachable, null)]
    [InlineData(SocketError.AccessDenied, ReachabilityOutcome.BlockedLocally, null)]
    [InlineData(SocketError.ConnectionReset, ReachabilityOutcome.Error, null)]
    public void ConnectErrorsAreClassifiedAndOnlyARefusalIsTimed(SocketError error, ReachabilityOutcome outcome, double? rtt)
    {
        var reply = TcpConnector.Classify(error, 12.34567);

        Assert.Equal(outcome, reply.Outcome);
        Assert.Equal(rtt, reply.RttMs);
    }

    [Theory]
    [InlineData(null, null, null, true)]
    public void TunnelCheckWithholdsWhatWindowsWouldRouteOutside(int? index, string? nextHop, string? prefix, bool allowed)
    {
        var route = index is { } i ? new RouteDecision { InterfaceIndex = i, NextHop = nextHop is null ? null : IPAddress.Parse(nextHop), RoutePrefix = prefix } : null;
        var check = new TunnelCheck([9], (_, _) => route);

        Assert.Equal(allowed, check.Allows(IPAddress.Parse("192.0.2.1")));
        Assert.Equal(!allowed, check.AllWithheld);
    }

    [Fact]
    public void TunnelCheckCountsAllWithheldOnlyWhenEveryConnectWasAndAsksScopedAddressesOnTheirInterface()
    {
        var asked = new List<int?>();
        var outside = new RouteDecision { InterfaceIndex = 5, NextHop = IPAddress.Parse("192.168.1.1") };
        var inside = new RouteDecision { InterfaceIndex = 9 };
        var check = new TunnelCheck([9], (address, index) =>
        {
            asked.Add(index);
            return address.AddressFamily == AddressFamily.InterNetwork ? outside : inside;
        });

        Assert.False(check.AllWithheld);
        check.Allows(IPAddress.Parse("192.0.2.1"));
        Assert.True(check.AllWithheld);
        check.Allows(IPAddress.Parse("fe80::1%12"));
        Assert.False(check.AllWithheld);
        Assert.Equal([null, 12], asked);
    }
}
