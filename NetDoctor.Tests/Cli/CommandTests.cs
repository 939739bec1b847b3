/*
 * The command line as a person or a script meets it: NetDoctorApp.RunAsync with the real engine over
 * the test platform, string writers for the output and error streams and a string reader for the
 * input. One test per command, then Ctrl+C during a run, the --json envelope, the command-line
 * errors, --adapter and the consent the loaded-latency test needs.
 */
using System.Net;
using System.Text.Json;
using NetDoctor.Cli;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;
using NetDoctor.Core.Platform;
using NetDoctor.Tests.Support;

namespace NetDoctor.Tests.Cli;

/// <summary>
/// Each test drives NetDoctorApp.RunAsync with a whole command line and checks the exit code, the
/// text on stdout and stderr, and the probes the test platform recorded.
/// </summary>
public class CommandTests
{
    /// <summary>
    /// Platform is kept so a test can inspect Sent, the probes the engine actually handed to the
    /// test platform.
    /// </summary>
    internal sealed record Outcome(int Code, string Out, string Err, TestPlatform Platform)
    {
        /// <summary>
        /// Output ends with a newline, so the split leaves a trailing empty element; tests search
        /// with Contains or index from the front.
        /// </summary>
        public string[] OutLines => Out.Split(Environment.NewLine);

        public string[] ErrLines => Err.Split(Environment.NewLine);
    }

    /// <summary>Runs one command line; without a platform the engine factory throws, so a run that needs no engine proves it built none.</summary>
    internal static async Task<Outcome> Run(string line, TestPlatform? platform = null, string input = "",
        bool inputIsInteractive = false, bool errorIsInteractive = false, CancellationToken cancellationToken = default)
    {
        // Both streams are captured separately, which lets tests check that reports, JSON and
        // errors each land on the stream they belong to.
        var output = new StringWriter();
        var error = new StringWriter();
        // Splitting on single spaces with empty entries removed means no test argument can contain
        // a space; "1.2.3" is the version that --version, --help and the JSON envelope's
        // toolVersion report.
        var code = await NetDoctorApp.RunAsync(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), output, error,
            new StringReader(input), inputIsInteractive, errorIsInteractive,
            () => platform is null ? throw new InvalidOperationException("no engine expected") : new NetDoctorEngine(platform),
            "1.2.3", cancellationToken);
        // With no platform given, a fresh TestPlatform is returned only so Platform is never null;
        // its Sent is then empty.
        return new Outcome(code, output.ToString(), error.ToString(), platform ?? new TestPlatform());
    }

    [Fact]
    public async Task AdaptersListsTheConfigurationAndSendsNothing()
    {
        var run = await Run("adapters", new TestPlatform());

        Assert.Equal(0, run.Code);
        Assert.Contains("Ethernet  (index 5, {E7})", run.OutLines);
        Assert.Contains("  IPv4: 192.168.1.10/24 (DHCP)", run.OutLines);
        Assert.Contains("  IPv4  0.0.0.0/0 via 192.168.1.1 on Ethernet, route metric 25", run.OutLines);
        Assert.Contains("Read from Windows' configuration: nothing was sent and nothing was changed.", run.OutLines);
        Assert.Empty(run.Platform.Sent);
        Assert.Empty(run.Err);
    }

    [Fact]
    public async Task ProbesDescribesTheGamingProbesAndTheLoadWithoutSending()
    {
        // --loaded is given without --yes, yet the exit code is 0: describing the load test sends
        // nothing, so no consent is asked.
        var run = await Run("probes gaming --target 192.0.2.7:3074 --loaded", new TestPlatform());

        Assert.Equal(0, run.Code);
        Assert.Equal("The gaming diagnosis would contact:", run.OutLines[0]);
        Assert.Contains("The endpoint you named:", run.OutLines);
        Assert.Contains("The loaded-latency test server:", run.OutLines);
        Assert.Contains("This is a description only: nothing was sent.", run.OutLines);
        Assert.Empty(run.Platform.Sent);
    }

    [Fact]
    public async Task DiagnoseDisclosesTheContactsThenReportsTheVerdictAndExitsByIt()
    {
        // Every DNS query times out, and the run ends FAILING, which the app turns into exit code
        // 5 as RuleTests lists.
        var platform = new TestPlatform { Dns = _ => new DnsReply(DnsOutcome.TimedOut, [], null) };

        var run = await Run("diagnose", platform);

        Assert.Equal(5, run.Code);
        Assert.StartsWith("FAILING: ", run.OutLines[0]);
        Assert.Contains(run.OutLines, l => l.StartsWith("Contacted (about ", StringComparison.Ordinal));
        // The contact disclosure goes to stderr ahead of the run, while the verdict and report go
        // to stdout.
        Assert.Equal("NetDoctor will contact:", run.ErrLines[0]);
        Assert.NotEmpty(platform.Sent);
    }

    [Fact]
    public async Task GamingSamplesLatencyToTheInternetAndTheEndpointNamed()
    {
        // --duration 10 reappears in the report as "sampled for 10 s".
        var run = await Run("gaming --duration 10 --target 192.0.2.7:3074", new TestPlatform());

        Assert.Equal(0, run.Code);
        Assert.StartsWith("HEALTHY: ", run.OutLines[0]);
        Assert.Contains("Latency (idle, sampled for 10 s over Ethernet):", run.OutLines);
        // The endpoint line must not read "no answer", so the default test platform answers a ping
        // to 192.0.2.7.
        Assert.Contains(run.OutLines, l => l.StartsWith("  Your endpoint ", StringComparison.Ordinal) && !l.Contains("no answer"));
        Assert.Contains(run.Platform.Sent, p => p is PingProbe ping && ping.Target.Equals(IPAddress.Parse("192.0.2.7")));
    }

    [Fact]
    public async Task CtrlCDuringARunExits130AndWritesWhatWasMeasured()
    {
        using var ctrlC = new CancellationTokenSource();
        var platform = new TestPlatform();
        // The first HTTP probe cancels the token yet still returns its normal reply, so Ctrl+C
        // arrives mid-run after the gateway stage has finished, as the OK line asserted below
        // shows.
        platform.Http = probe => { ctrlC.Cancel(); return TestPlatform.Expected(probe); };

        var run = await Run("diagnose", platform, cancellationToken: ctrlC.Token);

        // 130 is the exit code of a cancelled run, whatever the verdict.
        Assert.Equal(130, run.Code);
        Assert.Contains("  [ OK ] Default gateway: The default gateway 192.168.1.1 on 'Ethernet' replied to ping in 2 ms.", run.OutLines);
        Assert.Contains(run.OutLines, l => l.StartsWith("Cancelled after ", StringComparison.Ordinal));
        // TrimEnd removes the final newline so EndsWith can match the last message.
        Assert.EndsWith("netdoctor: cancelled; the report shows what was measured before. Nothing was changed.", run.Err.TrimEnd());
    }

    /// <summary>
    /// The third column names the member each command's result object must carry; diagnose's result
    /// carries the verdict.
    /// </summary>
    [Theory]
    [InlineData("adapters --json", "adapters", "adapters")]
    [InlineData("probes --json", "probes", "probes")]
    [InlineData("diagnose --json", "diagnose", "verdict")]
    public async Task JsonWritesOneEnvelopeLineAndNoProgress(string line, string command, string resultMember)
    {
        // stderr is reported as interactive, which is the case where progress lines could appear;
        // the last assertion checks --json still suppresses them.
        var run = await Run(line, new TestPlatform(), errorIsInteractive: true);

        Assert.Equal(0, run.Code);
        Assert.EndsWith(Environment.NewLine, run.Out);
        // Exactly one non-empty line, ending with a newline, makes the output consumable one line
        // per run.
        Assert.Single(run.Out.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        using var json = JsonDocument.Parse(run.Out);
        var root = json.RootElement;
        // Sequence equality, so the envelope's member names are checked in this exact order.
        Assert.Equal(["version", "tool", "toolVersion", "command", "result", "error"], root.EnumerateObject().Select(p => p.Name));
        Assert.Equal(1, root.GetProperty("version").GetInt32());
        Assert.Equal("netdoctor", root.GetProperty("tool").GetString());
        Assert.Equal("1.2.3", root.GetProperty("toolVersion").GetString());
        Assert.Equal(command, root.GetProperty("command").GetString());
        Assert.True(root.GetProperty("result").TryGetProperty(resultMember, out _));
        // On success error is present but null rather than omitted.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("error").ValueKind);
        Assert.DoesNotContain("[1/", run.Err);
    }

    /// <summary>
    /// Messages are matched with Contains, so each case gives only a fragment; "Diagnose" shows
    /// command names are case-sensitive, and a repeated option is an error rather than last-wins.
    /// </summary>
    [Theory]
    [InlineData("--bogus", "Unknown option '--bogus'.")]
    [InlineData("--json Diagnose", "Unknown command 'Diagnose'.")]
    [InlineData("diagnose gaming", "Unexpected argument 'gaming'.")]
    [InlineData("probes adapters", "describes 'diagnose' or 'gaming', not 'adapters'.")]
    [InlineData("--timeout 4.9", "--timeout must be followed by a number of seconds from 5 to 300.")]
    [InlineData("gaming --interval 199", "--interval must be followed by a number of milliseconds from 200 to 2000.")]
    [InlineData("gaming --loaded --load-mb 1000.5", "--load-mb must be followed by a number of megabytes")]
    [InlineData("gaming --target example.com:0", "--target: the port must be a number between 1 and 65535.")]
    [InlineData("--adapter", "--adapter must be followed by an adapter name")]
    [InlineData("--control-dns sometimes", "--control-dns must be followed by 'auto', 'always' or 'never'.")]
    [InlineData("--timeout 10 --timeout 20", "--timeout was given more than once.")]
    [InlineData("gaming --yes", "--yes confirms the loaded-latency test")]
    [InlineData("gaming --load-seconds 5", "refine the loaded-latency test; add --loaded")]
    [InlineData("gaming --loaded --local-only", "which --local-only does not permit")]
    [InlineData("diagnose --duration 10", "apply to 'netdoctor gaming' only.")]
    [InlineData("adapters --adapter 5", "'netdoctor adapters' only reads the configuration")]
    public async Task ABadCommandLineExits2WithTheUsageLinesAndNothingOnStdout(string line, string message)
    {
        // No platform is passed, so building an engine would throw; the error must be found before
        // any engine exists.
        var run = await Run(line);

        // Exit code 2 marks a command-line error, and nothing at all reaches stdout.
        Assert.Equal(2, run.Code);
        Assert.Empty(run.Out);
        // stderr holds the message prefixed with "netdoctor: ", then the usage line, then the
        // pointer to --help.
        Assert.StartsWith("netdoctor: ", run.ErrLines[0]);
        Assert.Contains(message, run.ErrLines[0]);
        Assert.Equal(HelpText.Usage, run.ErrLines[1]);
        Assert.Equal("Run 'netdoctor --help' for details.", run.ErrLines[2]);
    }

    /// <summary>
    /// --help takes precedence over --version and over --loaded --local-only, a pair that on its
    /// own is an error; help starts "NetDoctor", version output starts lowercase "netdoctor".
    /// </summary>
    [Theory]
    [InlineData("--help --version --loaded --local-only", "NetDoctor 1.2.3")]
    [InlineData("gaming --version", "netdoctor 1.2.3")]
    public async Task HelpAndVersionAnswerWithoutAnEngine(string line, string first)
    {
        var run = await Run(line);

        Assert.Equal(0, run.Code);
        Assert.Equal(first, run.OutLines[0]);
        Assert.Empty(run.Err);
    }

    /// <summary>
    /// "12" matches the second adapter's index (exit 0); "nope" matches nothing and "ETHERNET"
    /// matches both adapter names case-insensitively, both exiting 3.
    /// </summary>
    [Theory]
    [InlineData("12", 0, "{W1}", null)]
    [InlineData("nope", 3, null, "Adapters on this computer:")]
    [InlineData("ETHERNET", 3, null, "Matching adapters:")]
    public async Task AdapterOptionBindsOneAdapterOrStopsWithTheCandidates(string wanted, int code, string? bound, string? heading)
    {
        // A second adapter, {W1} at index 12 named "ethernet", sits beside the default Ethernet
        // {E7}, so a name can match two adapters.
        var platform = new TestPlatform
        {
            Configuration = TestPlatform.Home(TestPlatform.Ethernet("{W1}", 12, "ethernet", "192.168.1.11")),
        };

        // --json makes even the adapter error arrive as an envelope on stdout, while the candidate
        // list goes to stderr.
        var run = await Run("probes --json --adapter " + wanted, platform);

        Assert.Equal(code, run.Code);
        using var json = JsonDocument.Parse(run.Out);
        var root = json.RootElement;
        if (bound is not null)
        {
            Assert.Equal(bound, root.GetProperty("result").GetProperty("boundAdapterId").GetString());
            return;
        }
        // On an adapter error result is null and error.code says which kind of failure it was.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("result").ValueKind);
        Assert.Equal(wanted == "nope" ? "adapterNotFound" : "adapterAmbiguous", root.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(heading, run.ErrLines[1]);
        // The candidate lines start at the fourth stderr line; blank lines are dropped before
        // counting both adapters.
        var candidates = run.ErrLines.Skip(3).Where(l => l.Length > 0).ToList();
        Assert.Equal(2, candidates.Count);
        Assert.Contains(candidates, l => l.EndsWith("{E7}", StringComparison.Ordinal));
        Assert.Contains(candidates, l => l.EndsWith("{W1}", StringComparison.Ordinal));
    }

    /// <summary>
    /// No input and no terminal refuses; an interactive "n" refuses; an interactive " Yes " with
    /// spaces accepts; --yes runs without any prompt.
    /// </summary>
    [Theory]
    [InlineData("", false, "", 4)]
    [InlineData("n\n", true, "", 4)]
    [InlineData(" Yes \n", true, "", 0)]
    [InlineData("", false, " --yes", 0)]
    public async Task LoadedTestRunsOnlyWithConsent(string input, bool interactive, string yes, int code)
    {
        var run = await Run("gaming --duration 10 --loaded --load-direction both" + yes, new TestPlatform(), input, interactive);

        Assert.Equal(code, run.Code);
        // The prompt is written to stderr only when input is interactive; with --yes or a script
        // it never appears.
        Assert.Equal(interactive, run.Err.Contains(NetDoctorApp.LoadPrompt));
        if (code == 4)
        {
            // A refusal happens before anything is sent, leaves stdout empty and ends stderr with
            // "Nothing was sent."
            Assert.Empty(run.Platform.Sent);
            Assert.Empty(run.Out);
            Assert.EndsWith("Nothing was sent.", run.Err.TrimEnd());
            return;
        }
        // --load-direction both must produce load probes in each direction; Distinct and Order
        // collapse the repeats into one Download and one Upload.
        var loads = run.Platform.Sent.OfType<LoadProbe>().Select(p => p.Direction).Distinct().Order();
        Assert.Equal([LoadDirection.Download, LoadDirection.Upload], loads);
    }
}
