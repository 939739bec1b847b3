/*
 * Reads an AdapterFacts record to decide whether an adapter is a pseudo adapter and, separately,
 * which AdapterKind it is, with a plain-English Basis and, for recognised VPN drivers, a product
 * name. Classify is an ordered chain of tests in which the first match returns, so earlier tests
 * shadow later ones: loopback, transition tunnel, VPN driver markers, PPP, virtual switch,
 * Bluetooth, cellular, wireless, other tunnels, then Ethernet. All text matching goes through
 * Contains, which ignores case and treats null text as no match. IsPseudoAdapter and Classify
 * share no state, and neither calls the other.
 */
using System;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Inventory
{
    /// <summary>An adapter's kind and the reason for it, reported as-is.</summary>
    public sealed record AdapterClassification(AdapterKind Kind, string Basis, string? VpnProduct);

    /// <summary>
    /// Classifies adapters from Windows' own interface types, hardware flags and
    /// driver descriptions.
    /// <para>
    /// These are match candidates, not exact identities: a VPN whose driver or
    /// name is not on the list is not recognised as one by its driver.
    /// </para>
    /// </summary>
    public static class AdapterClassifier
    {
        // IF_TYPE_* values from ifdef.h.
        private const int TypeEthernet = 6;
        private const int TypePpp = 23;
        private const int TypeLoopback = 24;
        private const int TypeIeee80211 = 71;
        private const int TypeTunnel = 131;
        private const int TypeWwanPp = 243;
        private const int TypeWwanPp2 = 244;

        // TUNNEL_TYPE_* values from ipifcons.h.
        private const int Tunnel6To4 = 11;
        private const int TunnelIsatap = 13;
        private const int TunnelTeredo = 14;
        private const int TunnelIpHttps = 15;

        // NDIS_PHYSICAL_MEDIUM values from ntddndis.h.
        private const int MediumWirelessLan = 1;
        /// <summary>
        /// A medium of 0 is not one of these constants; the Ethernet branch treats it as a medium
        /// that was not reported.
        /// </summary>
        private const int MediumWirelessWan = 8;
        private const int MediumNative80211 = 9;
        private const int MediumBluetooth = 10;
        private const int Medium8023 = 14;

        /// <summary>Adapters that are never an internet-facing connection.</summary>
        public static bool IsPseudoAdapter(AdapterFacts facts)
        {
            ArgumentNullException.ThrowIfNull(facts);
            string description = facts.Description;
            // Loopback-type adapters are pseudo unless the description names Npcap or a Loopback
            // Adapter. Those are kept here, although Classify still files them as Loopback.
            if (facts.InterfaceType == TypeLoopback && !Contains(description, "Npcap") &&
                !Contains(description, "Loopback Adapter"))
            {
                return true;
            }
            // WAN Miniport adapters are pseudo except when they report type 23 (PPP), which
            // Classify treats as a possible VPN.
            if (Contains(description, "WAN Miniport") && facts.InterfaceType != TypePpp)
            {
                return true;
            }
            // An ISATAP adapter counts as pseudo only while its state is NotPresent. A present one
            // gets false here, and Classify files it as an IPv6 transition tunnel.
            return Contains(description, "Kernel Debug Network Adapter")
                || Contains(description, "Wi-Fi Direct Virtual Adapter")
                || (Contains(description, "Microsoft ISATAP Adapter")
                    && facts.OperationalState == OperationalState.NotPresent);
        }

        /// <summary>Classifies the kind of medium an adapter presents itself as.</summary>
        public static AdapterClassification Classify(AdapterFacts facts)
        {
            ArgumentNullException.ThrowIfNull(facts);
            string description = facts.Description;
            string name = facts.Name;

            // Checked first, so any description containing Loopback wins over every later test,
            // including a VPN marker in the name.
            if (facts.InterfaceType == TypeLoopback || Contains(description, "Loopback"))
            {
                return new AdapterClassification(
                    AdapterKind.Loopback,
                    "Windows reports a loopback interface, which never leaves this computer.",
                    null);
            }

            // Matches on either the reported tunnel type or the description, so an adapter without
            // one of these tunnel types but with a Teredo description still lands here. Running
            // this before the VPN list and the generic tunnel test keeps these tunnels from being
            // reported as VPNs.
            if (facts.TunnelType is Tunnel6To4 or TunnelIsatap or TunnelTeredo or TunnelIpHttps
                || Contains(description, "Teredo") || Contains(description, "6to4")
                || Contains(description, "ISATAP") || Contains(description, "IP-HTTPS"))
            {
                return new AdapterClassification(
                    AdapterKind.TransitionTunnel,
                    "Windows reports an IPv6 transition tunnel (Teredo, 6to4, ISATAP or IP-HTTPS).",
                    null);
            }

            // The first match in VpnDrivers order wins. A description with both TAP-Windows and
            // OpenVPN yields OpenVPN (TAP), and one with both Juniper and Pulse Secure yields
            // Juniper/Pulse.
            foreach (var (marker, product) in VpnDrivers)
            {
                // Unlike the virtual-switch markers, VPN markers are also looked for in the
                // connection name, so a match in Name alone is enough.
                if (Contains(description, marker) || Contains(name, marker))
                {
                    return new AdapterClassification(
                        AdapterKind.Vpn,
                        $"The adapter's driver identifies it as a {product} VPN adapter.",
                        product);
                }
            }

            // Type 23 is PPP: it is how Windows presents the VPN connections
            // built into it (L2TP/IPsec, PPTP, SSTP). Explained as possible, not
            // as something proven - dial-up and broadband (PPPoE) are PPP too.
            if (facts.InterfaceType == TypePpp)
            {
                // Reached only when no driver marker matched, so it carries no product name. A
                // description such as WAN Miniport (L2TP) is caught earlier with its product.
                return new AdapterClassification(
                    AdapterKind.Vpn,
                    "Windows reports a point-to-point (PPP) connection, which is how its built-in VPN connections appear; dial-up and broadband (PPPoE) connections appear the same way.",
                    null);
            }

            // Only the description is searched here. VirtualBox Host-Only also contains
            // VirtualBox, but every marker gives the same result, so their order has no effect.
            foreach (string switchMarker in VirtualSwitchDrivers)
            {
                if (Contains(description, switchMarker))
                {
                    return new AdapterClassification(
                        AdapterKind.VirtualSwitch,
                        "The adapter's driver identifies it as a virtual switch or host-only adapter for virtual machines.",
                        null);
                }
            }
            // A name-based fallback for switch adapters whose description carried no marker. A
            // null Name is not guarded here, unlike in Contains.
            if (name.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase))
            {
                return new AdapterClassification(
                    AdapterKind.VirtualSwitch,
                    "The adapter is a Hyper-V virtual switch adapter (vEthernet).",
                    null);
            }

            // An adapter that reports the Bluetooth medium or has Bluetooth in its description is
            // settled here, before the cellular and wireless tests.
            if (facts.PhysicalMedium == MediumBluetooth
                || Contains(description, "Bluetooth"))
            {
                return new AdapterClassification(
                    AdapterKind.Bluetooth,
                    "Windows reports a Bluetooth network adapter.",
                    null);
            }
            // Either WWAN interface type or the wireless-WAN medium is enough. Testing this before
            // wireless keeps a cellular adapter from being taken as Wi-Fi.
            if (facts.InterfaceType is TypeWwanPp or TypeWwanPp2
                || facts.PhysicalMedium == MediumWirelessWan)
            {
                return new AdapterClassification(
                    AdapterKind.Cellular,
                    "Windows reports a mobile broadband (cellular) adapter.",
                    null);
            }
            if (facts.InterfaceType == TypeIeee80211
                || facts.PhysicalMedium == MediumWirelessLan
                || facts.PhysicalMedium == MediumNative80211)
            {
                return new AdapterClassification(
                    AdapterKind.Wireless,
                    "Windows reports a wireless (IEEE 802.11) adapter.",
                    null);
            }

            // Earlier returns guarantee that this tunnel is not a transition tunnel and matched no
            // VPN marker, so the basis only says such tunnels are normally VPNs.
            if (facts.InterfaceType == TypeTunnel)
            {
                return new AdapterClassification(
                    AdapterKind.Vpn,
                    "Windows reports a tunnel interface that is not an IPv6 transition tunnel; tunnels like this are normally VPNs.",
                    null);
            }

            if (facts.InterfaceType == TypeEthernet)
            {
                // Only an explicit true counts, so a null IsHardware and a false one both fail
                // this.
                bool hardware = facts.IsHardware == true;
                // A real NIC may not report its physical medium; a present
                // connector then stands in for it.
                bool mediaIsEthernet = facts.PhysicalMedium == Medium8023
                    || (facts.PhysicalMedium == 0 && facts.ConnectorPresent == true);
                // For example, IsHardware true, medium 0 and connector true give Ethernet.
                // IsHardware true, medium 0 and a connector that is false or null fall through.
                if (hardware && mediaIsEthernet)
                {
                    return new AdapterClassification(
                        AdapterKind.Ethernet,
                        "Windows reports a hardware Ethernet (IEEE 802.3) adapter.",
                        null);
                }
                // When hardware status is unknown, an explicit 802.3 medium alone is accepted, and
                // the basis drops the word hardware. IsHardware null with medium 14 returns here;
                // IsHardware false with medium 14 does not.
                if (facts.IsHardware is null && facts.PhysicalMedium == Medium8023)
                {
                    return new AdapterClassification(
                        AdapterKind.Ethernet,
                        "Windows reports an Ethernet (IEEE 802.3) adapter.",
                        null);
                }
                // Reached for IsHardware false, for null without medium 14, and for hardware that
                // reports neither 802.3 nor a connector.
                return new AdapterClassification(
                    AdapterKind.Other,
                    "The adapter presents itself as Ethernet but Windows does not report it as wired hardware; it is probably virtual.",
                    null);
            }

            // A catch-all for interface types not tested above, so an unhandled type ends here as
            // Other instead of failing.
            return new AdapterClassification(
                AdapterKind.Other,
                "Windows reports an interface type NetDoctor does not specifically recognise.",
                null);
        }

        /// <summary>
        /// Null text yields false instead of throwing, and the comparison is ordinal and ignores
        /// case.
        /// </summary>
        private static bool Contains(string? text, string fragment) =>
            text is not null && text.Contains(fragment, StringComparison.OrdinalIgnoreCase);

        // Driver-description fragments, case-insensitive. "TAP-Windows" and
        // "TAP-Win32" are both the classic OpenVPN TUN/TAP adapter family.
        private static readonly (string Marker, string Product)[] VpnDrivers =
        {
            ("WireGuard", "WireGuard"),
            ("Wintun", "Wintun-based VPN"),
            ("TAP-Windows", "OpenVPN (TAP)"),
            ("TAP-Win32", "OpenVPN (TAP)"),
            ("OpenVPN", "OpenVPN"),
            ("AnyConnect", "Cisco AnyConnect"),
            ("Cisco Secure Client", "Cisco Secure Client"),
            ("PANGP", "GlobalProtect"),
            ("GlobalProtect", "GlobalProtect"),
            ("Fortinet", "FortiClient"),
            ("FortiClient", "FortiClient"),
            ("Juniper", "Juniper/Pulse"),
            ("Pulse Secure", "Pulse Secure"),
            ("Ivanti", "Ivanti Secure Access"),
            ("SonicWall", "SonicWall"),
            ("Check Point", "Check Point"),
            ("Zscaler", "Zscaler"),
            ("Cloudflare WARP", "Cloudflare WARP"),
            ("NordLynx", "NordVPN"),
            ("Tailscale", "Tailscale"),
            ("ZeroTier", "ZeroTier"),
            ("ProtonVPN", "Proton VPN"),
            ("Mullvad", "Mullvad"),
            ("Windscribe", "Windscribe"),
            ("ExpressVPN", "ExpressVPN"),
            ("Surfshark", "Surfshark"),
            ("Hamachi", "LogMeIn Hamachi"),
            ("Private Internet Access", "Private Internet Access"),
            ("WAN Miniport (IKEv2)", "Windows VPN (IKEv2)"),
            ("WAN Miniport (SSTP)", "Windows VPN (SSTP)"),
            ("WAN Miniport (L2TP)", "Windows VPN (L2TP)"),
            ("WAN Miniport (PPTP)", "Windows VPN (PPTP)")
        };

        /// <summary>
        /// Matched only against descriptions, never names. Any hit yields VirtualSwitch with the
        /// same basis.
        /// </summary>
        private static readonly string[] VirtualSwitchDrivers =
        {
            "Hyper-V Virtual Ethernet", "VMware Virtual Ethernet", "VMware Network Adapter",
            "VirtualBox Host-Only", "VirtualBox", "Docker", "Parallels"
        };
    }
}
