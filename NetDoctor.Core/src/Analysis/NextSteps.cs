/*
 * Holds the user-facing repair advice as fixed sentence lists, one per diagnosed problem, plus
 * builders that put adapter names into their sentences. Each list is in display order, with the
 * most direct action first, and several lists reuse one shared sentence about checking other
 * devices. The static lists are single shared array instances, while the builders return a new
 * array on each call.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Analysis;

/// <summary>
/// Concrete, plain-language instructions for each outcome. Copied content lives nowhere else; the interface
/// only composes and displays these sentences.
/// </summary>
internal static class NextSteps
{
    /// <summary>
    /// Reused in the NoAddress, Gateway, GatewayWireless, NoInternet, DnsServers, DnsRouter and
    /// Https lists, so rewording it changes all seven.
    /// </summary>
    private const string OtherDevices =
        "Check whether other devices on the same network have the same problem: if they do, the cause is the network, not this computer.";

    /// <summary>
    /// Two steps for a missing or disabled adapter: the settings page first, then the driver and
    /// airplane-mode checks for an adapter that does not appear at all.
    /// </summary>
    public static readonly string[] NoAdapter =
    [
        "Open Settings > Network & internet > Advanced network settings and check whether an adapter is disabled.",
        "If the adapter is missing entirely, check Device Manager for a driver problem, or whether airplane mode is on.",
    ];

    /// <summary>
    /// The Wi-Fi and cable steps are each included only when their flag is set, in that order, and
    /// the router restart is always last; with both flags false the result is the router step
    /// alone.
    /// </summary>
    public static string[] NotConnected(bool wifi, bool wired)
    {
        List<string> steps = [];
        if (wifi)
        {
            steps.Add("Turn on Wi-Fi and connect to your network (check that airplane mode is off).");
        }

        if (wired)
        {
            steps.Add("Check that the network cable is firmly plugged in at both ends; try another cable or router port.");
        }

        steps.Add("If the router's lights are off or blinking unusually, restart the router.");
        return [.. steps];
    }

    public static string[] SelectedNotConnected(NetworkAdapter adapter)
    {
        string name = Engine.Text.Name(adapter);
        // A Disabled status decides the step before the adapter kind is looked at, so a disabled
        // wireless adapter gets the settings advice, not the Wi-Fi one; kinds other than the three
        // named ones get a generic connect step.
        string connect = adapter.Status == AdapterStatus.Disabled
            ? $"Open Settings > Network & internet > Advanced network settings and check whether {name} is disabled; if it is enabled, check its device in Device Manager."
            : adapter.Kind switch
            {
                AdapterKind.Wireless => $"Check that Wi-Fi is turned on and airplane mode is off, then connect {name} to your Wi-Fi network.",
                AdapterKind.Ethernet => $"Check that the network cable of {name} is firmly plugged in at both ends; try another cable or router port.",
                AdapterKind.Vpn => $"Connect the VPN {name} in its app.",
                _ => $"Connect {name} to its network.",
            };
        // Always two steps: the adapter-specific one, then the alternative of choosing another
        // adapter and running again.
        return [connect, "Or choose a connected adapter, or let Windows choose automatically, and run the diagnosis again."];
    }

    /// <summary>Suggested actions when the selected adapter is bridged into a virtual switch that owns its lease.</summary>
    public static string[] SelectedNotConfiguredForIp(NetworkAdapter adapter, NetworkAdapter[] switches) => [
        switches.Length > 0
            ? $"Choose the virtual switch adapter {Engine.Text.Either(switches.Select(a => Engine.Text.Name(a)))}, or let Windows choose automatically, and run the diagnosis again."
            : "Choose the adapter that carries its traffic (such as the virtual switch adapter it is shared with), or let Windows choose automatically, and run the diagnosis again.",
        $"If {Engine.Text.Name(adapter)} should have its own IP configuration, check that Internet Protocol Version 4 (TCP/IPv4) or 6 is ticked in its properties.",
    ];

    /// <summary>Suggested actions when Windows keeps using one adapter although another works better.</summary>
    public static string[] RouteSelection(NetworkAdapter used, NetworkAdapter working) => [
        $"Disconnect or disable {Engine.Text.Name(used)} for now; Windows will then use {Engine.Text.Name(working)}.",
        $"If {Engine.Text.Name(used)} should work, check its cable or Wi-Fi connection and its router.",
        "If you set interface metrics manually, review them; otherwise Windows prefers the fastest adapter automatically.",
    ];

    /// <summary>
    /// Address advice: router restart first, then the shared other-devices check, and the
    /// static-address check last.
    /// </summary>
    public static readonly string[] NoAddress =
    [
        "Restart the router, wait until it has fully started, then reconnect.",
        OtherDevices,
        "If this computer uses a static address, check it in Settings > Network & internet; most home networks use automatic (DHCP) addresses.",
    ];

    /// <summary>
    /// Two steps for duplicated addresses, with the static-address change first.
    /// </summary>
    public static readonly string[] AddressConflict =
    [
        "If you set a static IP address on this computer or another device, change one of them so they differ.",
        "Restarting the router makes it hand out addresses again.",
    ];

    /// <summary>
    /// Missing default gateway: unlike NoAddress, the static-address step comes first and adds the
    /// gateway, and the router restart is second.
    /// </summary>
    public static readonly string[] NoGateway =
    [
        "If this computer uses a static address, add the router's address as the default gateway, or switch to automatic (DHCP).",
        "Restart the router so it hands out a complete configuration.",
    ];

    /// <summary>
    /// Wired counterpart of GatewayWireless: the restart and other-devices steps are the same and
    /// in the same positions, and only the first step differs, cable and power instead of distance
    /// and reconnecting.
    /// </summary>
    public static readonly string[] Gateway =
    [
        "Check the cable between this computer and the router, and that the router is on.",
        "Restart the router and wait a few minutes.",
        OtherDevices,
    ];

    public static readonly string[] GatewayWireless =
    [
        "Move closer to the Wi-Fi router, or disconnect and reconnect to the Wi-Fi network.",
        "Restart the router and wait a few minutes.",
        OtherDevices,
    ];

    /// <summary>
    /// Past the router: restart both devices, then look for a provider outage, then compare with
    /// other devices.
    /// </summary>
    public static readonly string[] NoInternet =
    [
        "Restart the modem and router (wait a minute before turning them back on).",
        "Check your internet provider's service status page or support line for an outage.",
        OtherDevices,
    ];

    /// <summary>
    /// Local blocking: firewall and security software first, then recent security or VPN installs.
    /// </summary>
    public static readonly string[] BlockedLocally =
    [
        "Check the firewall or security software on this computer for a rule or mode that blocks connections.",
        "If the problem started after installing security or VPN software, check its settings first.",
    ];

    /// <summary>
    /// General VPN failure; VpnDns below is the narrower case where only the VPN's DNS servers fail
    /// to answer.
    /// </summary>
    public static readonly string[] Vpn =
    [
        "Disconnect and reconnect the VPN, or try another VPN server.",
        "If the internet works with the VPN disconnected, contact the VPN provider or your IT department.",
    ];

    public static readonly string[] VpnDns =
    [
        "Disconnect and reconnect the VPN; DNS settings are applied when it connects.",
        "If it persists, report to the VPN provider or your IT department that its DNS servers do not answer.",
    ];

    /// <summary>
    /// No DNS servers at all, unlike DnsServers, where servers exist but fail: re-enter them or use
    /// automatic DNS, then restart the router.
    /// </summary>
    public static readonly string[] DnsNoServers =
    [
        "If you set DNS servers manually, enter them again in Settings > Network & internet, or switch DNS to automatic.",
        "Restart the router so it hands out DNS servers again.",
    ];

    public static readonly string[] DnsServers =
    [
        "If you set DNS servers manually, check them in Settings > Network & internet, or switch DNS back to automatic.",
        "If DNS is automatic, restart the router and check your internet provider's status.",
        OtherDevices,
    ];

    /// <summary>
    /// The router as DNS server: a restart is the first step, and switching DNS servers is the
    /// lasting remedy.
    /// </summary>
    public static readonly string[] DnsRouter =
    [
        "Restart the router: its DNS service is what stopped answering.",
        "If this keeps happening, you can choose a different DNS server in Settings > Network & internet.",
        OtherDevices,
    ];

    /// <summary>
    /// Local DNS interference: filtering software first, then a restart of the computer.
    /// </summary>
    public static readonly string[] DnsThisDevice =
    [
        "If you use a VPN, security suite or DNS filtering software, check or temporarily turn off its DNS protection.",
        "Restart the computer; this restarts the Windows DNS Client.",
    ];

    public static readonly string[] DnsBlocked =
    [
        "Check the firewall or security software on this computer for rules that block DNS.",
        "On a company or school network, ask the IT department which DNS servers to use.",
    ];

    /// <summary>
    /// Only some DNS servers fail: remove the silent one rather than replacing all the settings.
    /// </summary>
    public static readonly string[] DnsDegraded =
    [
        "If you set DNS servers manually, remove the one that does not answer, or switch DNS to automatic.",
        "If DNS is automatic, restarting the router often clears a stuck DNS service.",
    ];

    /// <summary>
    /// Altered answers may be deliberate filtering, so the list opens with that possibility before
    /// the sign-in page check.
    /// </summary>
    public static readonly string[] DnsAltered =
    [
        "If you use an ad blocker, parental controls or a filtering DNS service, this may be intended.",
        "Otherwise, on a public network, open a web page: a sign-in page may be waiting.",
    ];

    /// <summary>
    /// Sign-in page: open a plain HTTP site so the page can appear, then sign in and run the
    /// diagnosis again.
    /// </summary>
    public static readonly string[] CaptivePortal =
    [
        "Open a web browser and visit any plain website (for example http://example.com); the sign-in page should appear.",
        "Complete the sign-in or accept the terms, then run the diagnosis again.",
    ];

    public static readonly string[] ProxyOnly =
    [
        "On a company or school network this is usually intentional; ask the IT department which programs are allowed.",
        "Programs that support proxies can be pointed at the proxy in their own settings.",
    ];

    public static readonly string[] Proxy =
    [
        "Check the proxy settings in Settings > Network & internet > Proxy; turn them off if you do not need a proxy.",
        "On a company network, ask the IT department whether the proxy is working.",
    ];

    /// <summary>
    /// Proxy that asks for credentials: a browser check, then the IT department, then the hint that
    /// an explicitly set proxy can be signed in to.
    /// </summary>
    public static readonly string[] ProxyAuthentication =
    [
        "Open a website in a browser: if the proxy accepts your sign-in there, web access works through it.",
        "On a company network, ask the IT department which proxy to use and whether your account may use it.",
        "If this is your organisation's proxy, setting it explicitly in Settings > Network & internet > Proxy lets NetDoctor sign in to it.",
    ];

    /// <summary>
    /// A browser check shows whether the path through the configured proxy works.
    /// </summary>
    public static readonly string[] ProxyNotEvaluated =
    [
        "Open a website in a browser: if it loads, the connection works through the proxy your configuration provides.",
        "On a company network, ask the IT department whether web access requires the proxy.",
    ];

    /// <summary>
    /// Together with Http, the only single-step list.
    /// </summary>
    public static readonly string[] Clock =
    [
        "Correct the date, time and time zone in Settings > Time & language, and turn on 'Set time automatically'.",
    ];

    /// <summary>
    /// Three sources of certificate interception in turn: local scanning software, company
    /// inspection, and a public sign-in page.
    /// </summary>
    public static readonly string[] TlsInterception =
    [
        "If you use security software that scans HTTPS, check whether it needs an update or repair.",
        "On a company network, ask the IT department whether HTTPS inspection is in use.",
        "On a public network, open a browser: a sign-in page may be intercepting secure connections.",
    ];

    public static readonly string[] Https =
    [
        "Check the firewall, proxy and security software on this computer for rules affecting web traffic.",
        OtherDevices,
    ];

    public static readonly string[] Http =
    [
        "This is usually harmless for browsing. On a company network, ask whether plain HTTP is blocked on purpose.",
    ];

    public static readonly string[] Ipv6 =
    [
        "Restarting the router often restores IPv6.",
        "If it persists, report to your internet provider that IPv6 is announced but not working.",
    ];

    /// <summary>
    /// No fault found: points at the remote service, or at running the diagnosis again while the
    /// problem is happening.
    /// </summary>
    public static readonly string[] Healthy =
    [
        "If a particular website or app still fails, the problem is likely that service; check whether it is down for everyone.",
        "If problems come and go, run the diagnosis again while the problem is happening.",
    ];
}
