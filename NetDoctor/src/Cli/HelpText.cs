/*
 * Holds the tool's command-line help as fixed text: a one-line usage summary and a full help page
 * that embeds that summary together with a version string supplied by the caller. Nothing here
 * parses arguments or checks limits. The commands, ranges, defaults and exit codes on the page are
 * written out literally rather than taken from any value, so editing one of them changes only what
 * the user reads, not how the program behaves.
 */
namespace NetDoctor.Cli;

/// <summary>
/// Stateless and static, so both members can be used from anywhere in the assembly at any time with
/// no setup or ordering between them.
/// </summary>
internal static class HelpText
{
    /// <summary>
    /// A compile-time constant, so it can be used where constants are required, and it is the
    /// single source of the usage line. Full interpolates it rather than repeating it, which keeps
    /// the short summary and the top of the full page from drifting apart. The square brackets mark
    /// an optional command; probes itself takes an optional diagnose or gaming.
    /// </summary>
    internal const string Usage =
        "Usage: netdoctor [diagnose|gaming|adapters|probes [diagnose|gaming]] [options]";

    /// <summary>
    /// Builds a new string on each call from a raw interpolated literal. The whitespace before the
    /// closing triple quote is stripped from every line, so each content line must stay indented at
    /// least that far or the file will not compile, and the page then starts flush left with no
    /// trailing newline. With a single dollar sign, braces open interpolation holes, so a literal
    /// brace in the text would need the double-dollar form. The version is inserted as given, and a
    /// null becomes empty text. Usage fits on one line, so it lands intact in its indented slot. A
    /// multi-line value would get no indentation on its later lines.
    /// </summary>
    internal static string Full(string version) =>
        $"""
        NetDoctor {version}
        Finds out why a network or internet connection is not working properly, or why
        it is unsuitable for gaming, and explains the answer with the evidence behind it.
        It reads settings and sends small, disclosed probes; it never changes anything.

        {Usage}

        Commands:
          diagnose                 Why is my internet or network connection not working
                                   properly? (the default when no command is given)
          gaming                   Why is my ping spiking, why am I rubber-banding, or why
                                   am I getting packet loss? Samples latency for a while.
          adapters                 Show the adapters, addresses, gateways, DNS servers,
                                   default routes and proxy settings. Sends nothing.
          probes [diagnose|gaming] List every destination the diagnosis would contact, how
                                   often at most, and why. Sends nothing.

        Diagnosis options (diagnose, gaming, probes):
          --adapter <adapter>      Test this adapter only: its name, interface index or
                                   identifier (see 'netdoctor adapters'). Probes then
                                   leave through it even outside an active VPN.
          --local-only             Contact only the local network and the configured DNS
                                   servers; no public endpoint (the internet itself is
                                   then not tested).
          --control-dns <auto|always|never>
                                   When to compare your DNS servers with public control
                                   resolvers: only when DNS misbehaves (auto, the
                                   default), always, or never. Diagnose only.
          --no-compare             Do not probe the gateway of other connected adapters.
          --timeout <seconds>      Stop after this long (5-300; default 60 for diagnose,
                                   60 plus the sampling and load time for gaming).
          --wifi-details           Also read Wi-Fi signal, band and channel. Windows may
                                   treat this as location access and ask for permission.

        Gaming options (gaming, probes gaming):
          --duration <seconds>     How long to sample latency (10-120, default 30).
          --interval <ms>          Time between samples (200-2000, default 500).
          --target <host>[:port]   Also measure an endpoint you name, such as a game server
                                   you know: a host name, an IPv4 address, or an IPv6
                                   address (with a port: [2001:db8::1]:3074). NetDoctor
                                   never claims it is the server a match uses.
          --loaded                 Also run the loaded-latency test: a bounded download
                                   (and optionally upload) that saturates the connection
                                   to reveal queueing ("bufferbloat"). Shows what it will
                                   transfer and asks before it starts.
            --load-direction <download|upload|both>
                                   Which direction to load (default download).
            --load-seconds <s>     The longest each direction runs (3-30, default 10).
            --load-mb <MB>         The most data each direction transfers (5-1000,
                                   default 100; 1 MB = 1,000,000 bytes).
            --load-url <https url> Download from this URL instead of the default.
            --upload-url <https url>
                                   Upload to this URL instead of the default.
            --yes                  Start the loaded-latency test without asking. Required
                                   when no one can answer the question (input redirected).

        Options:
          --json                   Write the result as JSON (schema version 1) to standard
                                   output. Nothing else is written there.
          --verbose                Also show informational findings, every probe sent and
                                   the limitations of the diagnosis.
          -h, --help               Show this help.
          --version                Show the version.
          --                       End of options.

        Exit codes:
          0    Healthy: everything tested worked (adapters, probes: done).
          1    Internal error.
          2    Invalid command line.
          3    Could not start: the adapter was not found or is ambiguous, or the
               diagnosis could not begin.
          4    Refused: the loaded-latency test was not confirmed. Nothing was sent.
          5    Failing: something essential does not work.
          6    Degraded: the connection works, with a problem that can explain
               intermittent or partial trouble.
          7    Inconclusive: the evidence does not support a conclusion, or the
               diagnosis stopped at its time limit before it could.
          130  Cancelled (Ctrl+C); the report of what was measured so far is still written.

        NetDoctor never changes DNS servers, routes, adapters, firewall rules, proxy
        settings or Windows services. Progress and the list of destinations it will
        contact are written to standard error. There is no telemetry: nothing about you
        or your browsing is sent anywhere, and results stay on this computer.
        """;
}
