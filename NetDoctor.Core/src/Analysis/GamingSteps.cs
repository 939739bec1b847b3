/*
 * Holds fixed, user-facing advice text as shared static members with no logic. Each array groups
 * the ordered steps for one kind of cause, and the string constant stands apart from all of them.
 */
namespace NetDoctor.Core.Analysis;

/// <summary>
/// Common step lists for the gaming-quality rules.
/// </summary>
internal static class GamingSteps
{
    /// <summary>
    /// A single constant rather than an array entry, so it is not tied to any one cause; it sends
    /// the user to the loaded-latency option.
    /// </summary>
    public const string TryLoaded = "If lag appears when someone else uses the connection, run the gaming test with the loaded-latency option to check for queueing.";

    /// <summary>
    /// Each collection expression builds its array once, at type initialization. Readonly fixes
    /// only the reference, so elements stay writable and any change would reach every user of the
    /// shared instance.
    /// </summary>
    public static readonly string[] Wireless =
    [
        "Connect the computer to the router with an Ethernet cable and repeat the test, to compare.",
        "Move closer to the router, or use the 5 GHz or 6 GHz band if your router offers it.",
        "Reduce interference: other Wi-Fi networks on the same channel, microwaves and thick walls all add delay.",
    ];

    public static readonly string[] Wired =
    [
        "Try another cable and another port on the router or switch.",
        "Restart the router; if the problem returns under heavy use, the router may be overloaded.",
    ];

    public static readonly string[] Cellular =
    [
        "Move to a spot with a stronger mobile signal, or compare with a Wi-Fi or wired connection.",
        "Mobile networks are often busiest in the evening; repeat the test at another time.",
    ];

    /// <summary>
    /// Ordered from a comparison test, to router settings, to everyday habits.
    /// </summary>
    public static readonly string[] Queueing =
    [
        "Repeat the test without other downloads, streams or updates running, and compare the results.",
        "If your router offers Smart Queue Management (SQM) or a similar QoS setting, it is designed to reduce this kind of lag.",
        "Pausing large downloads and cloud backups while gaming avoids filling the queue.",
    ];

    public static readonly string[] Upstream =
    [
        "Repeat the test at a different time of day; if it is worse in the evening, the provider's network is likely congested.",
        "Restart the modem and router.",
        "If it persists, report the measured jitter and loss to your internet provider.",
    ];

    public static readonly string[] Vpn =
    [
        "Repeat the test with the VPN disconnected to see how much it adds.",
        "Choose a VPN server closer to you or to the game server.",
    ];

    /// <summary>
    /// These steps point beyond the local connection, toward the game server and retesting during
    /// the problem.
    /// </summary>
    public static readonly string[] Healthy =
    [
        "If lag still happens in a game, it may come from the game server or its route; check the game's server status.",
        "Run the test again while the problem is happening.",
    ];
}
