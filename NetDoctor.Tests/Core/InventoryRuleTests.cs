/*
 * The inventory rules the engine's jobs rest on: which route, interface and source address a
 * destination takes, when a route keeps traffic inside a tunnel, how an adapter is classified or
 * dropped as a pseudo adapter, and the status an adapter's state maps to.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Inventory;
using NetDoctor.Core.Platform;
using NetDoctor.Tests.Support;

namespace NetDoctor.Tests.Core;

public sealed class InventoryRuleTests
{
    private static IpAddressInfo Address(string address, AddressScope scope, AddressState state = AddressState.Preferred, int length = 64) =>
        new() { Address = address, PrefixLength = length, Origin = AddressOrigin.Dhcp, State = state, Scope = scope };

    internal static RouteFacts Route(string prefix, int length, string? nextHop, int index, int metric) =>
        new() { Prefix = IPAddress.Parse(prefix), PrefixLength = length, NextHop = nextHop is null ? null : IPAddress.Parse(nextHop), InterfaceIndex = index, RouteMetric = metric };

    /// <summary>
    /// Ethernet (5) and Wi-Fi (7) both connected with equal default-route metrics, Wi-Fi also
    /// holding 10.0.0.0/8, and a disconnected adapter (9) holding the longer 10.1.0.0/16. Only
    /// Ethernet has usable IPv6 addresses and an IPv6 default route.
    /// </summary>
    private static NetworkInventory Inventory()
    {
        var ethernet = TestPlatform.Ethernet();
        var wifi = TestPlatform.Ethernet("{W7}", 7, "Wi-Fi", "192.168.2.20") with { InterfaceType = 71, PhysicalMedium = 9 };
        return InventoryBuilder.Build(TestPlatform.Home() with
        {
            Adapters =
            [
                ethernet with
                {
                    IPv4 = ethernet.IPv4 with { InterfaceMetric = 10 },
                    IPv6 = new IpConfiguration
                    {
                        Family = IpFamily.IPv6,
                        Addresses =
                        [
                            Address("fe80::10", AddressScope.LinkLocal), Address("fd00::10", AddressScope.UniqueLocal),
                            Address("2001:db8::bad", AddressScope.Global, AddressState.Deprecated), Address("2001:db8::10", AddressScope.Global),
                        ],
                    },
                },
                wifi with
                {
                    IPv4 = wifi.IPv4 with { InterfaceMetric = 10 },
                    IPv6 = new IpConfiguration { Family = IpFamily.IPv6, Addresses = [Address("fe80::20", AddressScope.LinkLocal)] },
                },
                TestPlatform.Ethernet("{E9}", 9, "Ethernet 2", "10.1.0.5") with { MediaConnected = false },
            ],
            Routes =
            [
                Route("0.0.0.0", 0, "192.168.2.1", 7, 25),
                Route("0.0.0.0", 0, "192.168.1.1", 5, 25),
                Route("10.0.0.0", 8, "192.168.2.1", 7, 100),
                Route("10.1.0.0", 16, null, 9, 1),
                Route("::", 0, "fe80::1", 5, 256),
            ],
        });
    }

    [Theory]
    // Equal metrics: the lower interface index wins.
    [InlineData("8.8.8.8", null, 5, "192.168.1.1", "192.168.1.10", "0.0.0.0/0")]
    // The longest prefix on a connected adapter wins; the disconnected adapter's /16 is ignored.
    [InlineData("10.1.2.3", null, 7, "192.168.2.1", "192.168.2.20", "10.0.0.0/8")]
    // An interface index limits the choice to that adapter's routes.
    [InlineData("8.8.8.8", 7, 7, "192.168.2.1", "192.168.2.20", "0.0.0.0/0")]
    // The source is a preferred global address, ahead of unique-local and deprecated ones.
    [InlineData("2001:4860::8888", null, 5, "fe80::1", "2001:db8::10", "::/0")]
    // No route on the named interface: a link-local destination still leaves from its link-local address.
    [InlineData("fe80::99", 7, 7, null, "fe80::20", null)]
    public void RouteSelectionPrefersLongestPrefixThenMetricThenIndex(string destination, int? index, int expectedIndex, string? nextHop, string source, string? prefix)
    {
        var decision = RouteSelector.Select(Inventory(), IPAddress.Parse(destination), index);

        Assert.NotNull(decision);
        Assert.Equal((expectedIndex, nextHop, source, prefix), (decision.InterfaceIndex, decision.NextHop?.ToString(), decision.SourceAddress?.ToString(), decision.RoutePrefix));
    }

    [Theory]
    [InlineData("2001:4860::8888", 7)]
    [InlineData("10.1.2.3", 9)]
    public void RouteSelectionFindsNothingWithoutAConnectedRoute(string destination, int index)
    {
        Assert.Null(RouteSelector.Select(Inventory(), IPAddress.Parse(destination), index));
    }

    [Theory]
    [InlineData(20, "192.168.1.1", "0.0.0.0/0", true)]
    [InlineData(5, "192.168.1.1", "0.0.0.0/0", false)]
    [InlineData(5, null, "10.8.0.0/24", true)]
    [InlineData(5, "0.0.0.0", "10.8.0.0/24", true)]
    [InlineData(5, null, "0.0.0.0/1", false)]
    [InlineData(5, null, null, false)]
    public void TunnelGuardKeepsOnlyTunnelOrGatewaylessSpecificRoutesInside(int index, string? nextHop, string? prefix, bool inside)
    {
        var decision = new RouteDecision { InterfaceIndex = index, NextHop = nextHop is null ? null : IPAddress.Parse(nextHop), RoutePrefix = prefix };

        Assert.Equal(inside, TunnelGuard.StaysInside(decision, [20]));
    }

    [Fact]
    public void TunnelEvidenceGradesAdapterKinds()
    {
        NetworkAdapter Adapter(AdapterKind kind, string? product) => new()
        {
            Id = "x", InterfaceIndex = 1, Name = "x", Description = "x", Kind = kind, KindBasis = "", VpnProduct = product, Status = AdapterStatus.Connected,
        };

        Assert.Equal(TunnelEvidence.Identified, TunnelGuard.EvidenceOf(Adapter(AdapterKind.Vpn, "WireGuard")));
        Assert.Equal(TunnelEvidence.Possible, TunnelGuard.EvidenceOf(Adapter(AdapterKind.Vpn, null)));
        Assert.Equal(TunnelEvidence.Possible, TunnelGuard.EvidenceOf(Adapter(AdapterKind.TransitionTunnel, null)));
        Assert.Equal(TunnelEvidence.None, TunnelGuard.EvidenceOf(Adapter(AdapterKind.Ethernet, null)));
        Assert.Equal(TunnelEvidence.None, TunnelGuard.EvidenceOf(null));
    }

    [Theory]
    [InlineData("Software Loopback Interface 1", "a", 24, 0, 0, null, null, AdapterKind.Loopback, null)]
    [InlineData("Microsoft Teredo Tunneling Adapter", "a", 131, 14, 0, null, null, AdapterKind.TransitionTunnel, null)]
    [InlineData("TAP-Windows Adapter V9 for OpenVPN", "a", 6, 0, 0, false, null, AdapterKind.Vpn, "OpenVPN (TAP)")]
    [InlineData("Tunnel", "NordLynx", 53, 0, 0, null, null, AdapterKind.Vpn, "NordVPN")]
    [InlineData("WAN Miniport (L2TP)", "a", 23, 0, 0, null, null, AdapterKind.Vpn, "Windows VPN (L2TP)")]
    [InlineData("PPPoE", "a", 23, 0, 0, null, null, AdapterKind.Vpn, null)]
    [InlineData("Hyper-V Virtual Ethernet Adapter", "a", 6, 0, 14, false, null, AdapterKind.VirtualSwitch, null)]
    [InlineData("NIC", "vEthernet (Default Switch)", 6, 0, 0, false, null, AdapterKind.VirtualSwitch, null)]
    [InlineData("Bluetooth Device (PAN)", "a", 6, 0, 10, true, null, AdapterKind.Bluetooth, null)]
    [InlineData("Mobile Broadband", "a", 243, 0, 0, true, null, AdapterKind.Cellular, null)]
    [InlineData("Wi-Fi 6 AX201", "a", 71, 0, 0, true, null, AdapterKind.Wireless, null)]
    [InlineData("USB WLAN", "a", 6, 0, 9, true, null, AdapterKind.Wireless, null)]
    [InlineData("Tunnel", "a", 131, 0, 0, null, null, AdapterKind.Vpn, null)]
    [InlineData("NIC", "a", 6, 0, 14, true, null, AdapterKind.Ethernet, null)]
    [InlineData("NIC", "a", 6, 0, 0, true, true, AdapterKind.Ethernet, null)]
    [InlineData("NIC", "a", 6, 0, 14, null, null, AdapterKind.Ethernet, null)]
    [InlineData("NIC", "a", 6, 0, 14, false, true, AdapterKind.Other, null)]
    [InlineData("NIC", "a", 6, 0, 0, true, null, AdapterKind.Other, null)]
    [InlineData("Firewire", "a", 144, 0, 0, true, null, AdapterKind.Other, null)]
    public void AdapterClassificationTakesTheFirstMatchingRule(string description, string name, int type, int tunnel, int medium, bool? hardware, bool? connector, AdapterKind kind, string? product)
    {
        var facts = new AdapterFacts
        {
            Id = "{A}", InterfaceIndex = 1, Name = name, Description = description, InterfaceType = type, TunnelType = tunnel,
            PhysicalMedium = medium, IsHardware = hardware, ConnectorPresent = connector, OperationalState = OperationalState.Up,
        };

        var classification = AdapterClassifier.Classify(facts);

        Assert.Equal((kind, product), (classification.Kind, classification.VpnProduct));
    }

    [Theory]
    [InlineData("Software Loopback Interface 1", 24, OperationalState.Up, true)]
    [InlineData("Npcap Loopback Adapter", 24, OperationalState.Up, false)]
    [InlineData("WAN Miniport (IP)", 6, OperationalState.Up, true)]
    [InlineData("WAN Miniport (PPTP)", 23, OperationalState.Up, false)]
    [InlineData("Microsoft Kernel Debug Network Adapter", 6, OperationalState.Up, true)]
    [InlineData("Microsoft Wi-Fi Direct Virtual Adapter #2", 71, OperationalState.Down, true)]
    [InlineData("Microsoft ISATAP Adapter", 131, OperationalState.NotPresent, true)]
    [InlineData("Microsoft ISATAP Adapter", 131, OperationalState.Up, false)]
    [InlineData("Intel(R) Ethernet", 6, OperationalState.Up, false)]
    public void PseudoAdaptersAreRecognised(string description, int type, OperationalState state, bool pseudo)
    {
        var facts = new AdapterFacts { Id = "{A}", InterfaceIndex = 1, Name = "a", Description = description, InterfaceType = type, OperationalState = state };

        Assert.Equal(pseudo, AdapterClassifier.IsPseudoAdapter(facts));
    }

    [Theory]
    [InlineData(OperationalState.Up, true, true, AdapterStatus.Connected)]
    [InlineData(OperationalState.Up, true, null, AdapterStatus.Connected)]
    [InlineData(OperationalState.Up, true, false, AdapterStatus.Disconnected)]
    [InlineData(OperationalState.Up, false, true, AdapterStatus.NotConfiguredForIp)]
    [InlineData(OperationalState.Down, true, null, AdapterStatus.Disconnected)]
    [InlineData(OperationalState.Dormant, true, null, AdapterStatus.Disconnected)]
    [InlineData(OperationalState.LowerLayerDown, true, null, AdapterStatus.Disconnected)]
    [InlineData(OperationalState.NotPresent, true, null, AdapterStatus.Disabled)]
    [InlineData(OperationalState.Testing, true, null, AdapterStatus.Unknown)]
    public void AdapterStatusFollowsStateBindingAndMedia(OperationalState state, bool ipBound, bool? media, AdapterStatus status)
    {
        var facts = TestPlatform.Ethernet() with { OperationalState = state, IpBound = ipBound, MediaConnected = media };

        Assert.Equal(status, InventoryBuilder.StatusOf(facts));
    }
}
