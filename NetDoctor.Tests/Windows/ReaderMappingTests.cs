/*
 * Checks the pure parts of the readers that the live reads rest on: how ConfigurationReader turns
 * one unicast address into an IpAddressInfo (origin, state, lifetime) and which adapters it counts
 * as wireless, and how LoadGenerator's byte budget grants, gives back and caps what its streams
 * move. Address and the Budget are private, so they are reached by reflection. The tables, the
 * registry's name resolution policy, the neighbour states and the transfer itself need Windows
 * (P/Invoke, the registry, WinHTTP's proxy settings) and are not tested here.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Tests.Support;
using NetDoctor.Windows;

namespace NetDoctor.Tests.Windows;

public sealed class ReaderMappingTests
{
    [Theory]
    [InlineData("169.254.10.20", PrefixOrigin.Dhcp, DuplicateAddressDetectionState.Preferred, 3600L, AddressOrigin.SelfAssigned, AddressState.Preferred, 3600L)]
    [InlineData("192.168.1.10", PrefixOrigin.Dhcp, DuplicateAddressDetectionState.Deprecated, 4294967295L, AddressOrigin.Dhcp, AddressState.Deprecated, null)]
    [InlineData("2001:db8::10", PrefixOrigin.RouterAdvertisement, DuplicateAddressDetectionState.Duplicate, 0L, AddressOrigin.RouterAdvertisement, AddressState.Duplicate, null)]
    [InlineData("10.0.0.5", (PrefixOrigin)99, (DuplicateAddressDetectionState)99, 60L, AddressOrigin.Unknown, AddressState.Unknown, 60L)]
    public void AnAddressKeepsItsOriginStateAndFiniteLifetime(
        string address, PrefixOrigin prefixOrigin, DuplicateAddressDetectionState dad, long lifetime,
        AddressOrigin origin, AddressState state, long? kept)
    {
        var unicast = new Unicast(IPAddress.Parse(address), prefixOrigin, dad, lifetime);

        var info = (IpAddressInfo)typeof(ConfigurationReader)
            .GetMethod("Address", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [unicast])!;

        Assert.Equal(origin, info.Origin);
        Assert.Equal(state, info.State);
        Assert.Equal(kept, info.ValidLifetimeSeconds);
        Assert.Equal(24, info.PrefixLength);
    }

    [Theory]
    [InlineData(71, 0, true)]
    [InlineData(6, 9, true)]
    [InlineData(6, 1, true)]
    [InlineData(6, 14, false)]
    public void WirelessAdaptersAreKnownByTypeOrMedium(int interfaceType, int medium, bool wireless) =>
        Assert.Equal(wireless, ConfigurationReader.IsWireless(
            TestPlatform.Ethernet() with { InterfaceType = interfaceType, PhysicalMedium = medium }));

    [Fact]
    public void TheLoadBudgetNeverGrantsPastItsCeilingAndTakesBackWhatWasNotMoved()
    {
        var reports = new List<long>();
        var type = typeof(LoadGenerator).GetNestedType("Budget", BindingFlags.NonPublic)!;
        var budget = Activator.CreateInstance(type, 100_000L, new SyncProgress(reports))!;
        int Reserve(int wanted) => (int)type.GetMethod("Reserve")!.Invoke(budget, [wanted])!;
        bool Exhausted() => (bool)type.GetProperty("Exhausted")!.GetValue(budget)!;

        Assert.Equal(80_000, Reserve(80_000));
        Assert.Equal(20_000, Reserve(65_536));
        Assert.True(Exhausted());
        Assert.Equal(0, Reserve(10));
        type.GetMethod("Release")!.Invoke(budget, [5_000]);
        Assert.False(Exhausted());
        Assert.Equal(5_000, Reserve(65_536));
        type.GetMethod("Flush")!.Invoke(budget, []);
        Assert.Equal(100_000, reports[^1]);
    }

    /// <summary>Reports at once on the calling thread, unlike Progress, which posts.</summary>
    private sealed class SyncProgress(List<long> reports) : IProgress<long>
    {
        public void Report(long value) => reports.Add(value);
    }

    private sealed class Unicast(IPAddress address, PrefixOrigin prefixOrigin, DuplicateAddressDetectionState dad, long lifetime)
        : UnicastIPAddressInformation
    {
        public override IPAddress Address => address;
        public override bool IsDnsEligible => true;
        public override bool IsTransient => false;
        public override long AddressPreferredLifetime => lifetime;
        public override long AddressValidLifetime => lifetime;
        public override long DhcpLeaseLifetime => lifetime;
        public override DuplicateAddressDetectionState DuplicateAddressDetectionState => dad;
        public override IPAddress IPv4Mask => IPAddress.Any;
        public override int PrefixLength => 24;
        public override PrefixOrigin PrefixOrigin => prefixOrigin;
        public override SuffixOrigin SuffixOrigin => SuffixOrigin.Other;
    }
}
