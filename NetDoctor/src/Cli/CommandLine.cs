/*
 * Turns the argument list into one immutable options record, or into null plus a single error
 * message. Parse walks the tokens once. A dash-led token is an option, the first known bare word
 * is the command, and after "probes" one more bare word names the scenario. Value-taking options
 * pull their value through a local helper that advances the shared index. The value parsers report
 * through an out error, which Parse checks after every option. After the loop, Validate checks
 * option combinations against the command. The options are then turned into a request and
 * normalized, so limits enforced there also surface as command-line errors.
 */
using System.Globalization;
using System.Net;
using NetDoctor.Core;
using NetDoctor.Core.Engine;
using NetDoctor.Contracts;

namespace NetDoctor.Cli;

internal static class CommandLine
{
    /// <summary>
    /// Command words match case-sensitively, so "Diagnose" is not found and is reported as an
    /// unknown command.
    /// </summary>
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.Ordinal)
    {
        ["diagnose"] = Command.Diagnose,
        ["gaming"] = Command.Gaming,
        ["adapters"] = Command.Adapters,
        ["probes"] = Command.Probes,
    };

    /// <summary>
    /// Repeating one of these is an error rather than letting the last value win; plain flags such
    /// as --json may repeat harmlessly.
    /// </summary>
    private static readonly HashSet<string> SingleValued = new(StringComparer.Ordinal)
    {
        "--adapter", "--control-dns", "--timeout", "--duration", "--interval",
        "--target", "--load-direction", "--load-seconds", "--load-mb", "--load-url", "--upload-url",
    };

    /// <summary>
    /// Stops at the first problem and returns null with error set; on success error is null. Help
    /// and version skip Validate and normalization, so "--help --loaded --local-only" still shows
    /// help, though an unknown option or bad value before that still fails.
    /// </summary>
    internal static CommandLineOptions? Parse(IReadOnlyList<string> args, out string? error)
    {
        ArgumentNullException.ThrowIfNull(args);

        var options = new CommandLineOptions();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // After a bare "--", every later token is handled as a positional word even if it starts
        // with a dash.
        var literal = false;
        var commandGiven = false;
        var scenarioGiven = false;
        error = null;

        // Shared with Value(), which advances it to consume an option's value, so the loop's own
        // increment then steps past that value.
        var index = 0;

        // Yields the next token only if it exists, is not blank and does not look like an option;
        // otherwise index is left alone. So in "--timeout --json" the flag is still parsed, and
        // "-5" is never taken as a value.
        string? Value()
        {
            if (index + 1 >= args.Count || string.IsNullOrWhiteSpace(args[index + 1]) || IsOption(args[index + 1]))
            {
                return null;
            }

            index++;
            return args[index];
        }

        for (; index < args.Count; index++)
        {
            if (!literal && args[index] == "--")
            {
                literal = true;
            }
            else if (!literal && IsOption(args[index]))
            {
                // The duplicate check runs before the switch, so the second "--timeout" fails even
                // if its value would be valid.
                if (SingleValued.Contains(args[index]) && !seen.Add(args[index]))
                {
                    error = args[index] + " was given more than once.";
                    return null;
                }

                switch (args[index])
                {
                    case "-h" or "-?" or "/?" or "--help":
                        options = options with { ShowHelp = true };
                        break;
                    case "--version":
                        options = options with { ShowVersion = true };
                        break;
                    case "--json":
                        options = options with { Json = true };
                        break;
                    case "--verbose":
                        options = options with { Verbose = true };
                        break;
                    case "--local-only":
                        options = options with { LocalOnly = true };
                        break;
                    case "--no-compare":
                        options = options with { NoCompare = true };
                        break;
                    case "--wifi-details":
                        options = options with { WifiDetails = true };
                        break;
                    case "--loaded":
                        options = options with { Loaded = true };
                        break;
                    case "--yes":
                        options = options with { Yes = true };
                        break;
                    case "--adapter":
                        // With no value, Missing sets error and yields null; the check after the
                        // switch then ends parsing.
                        options = options with
                        {
                            Adapter = Value() ?? Missing(args[index], "an adapter name, interface index or identifier (see 'netdoctor adapters')", out error),
                        };
                        break;
                    case "--control-dns":
                        // A token is consumed even if it is misspelled; it then maps to null and
                        // fails here, as does a missing value.
                        ControlDnsMode? mode = Value() switch
                        {
                            "auto" => ControlDnsMode.WhenNeeded,
                            "always" => ControlDnsMode.Always,
                            "never" => ControlDnsMode.Never,
                            _ => null,
                        };
                        if (mode is null)
                        {
                            error = "--control-dns must be followed by 'auto', 'always' or 'never'.";
                            return null;
                        }

                        options = options with { ControlDns = mode };
                        break;
                    case "--timeout":
                        // A missing value reaches Seconds as null and fails TryParse, so absent
                        // and out-of-range values get the same message.
                        options = options with
                        {
                            Timeout = Seconds(args[index], Value(), NetDoctorLimits.MinimumTimeLimit, NetDoctorLimits.MaximumTimeLimit, out error),
                        };
                        break;
                    case "--duration":
                        options = options with
                        {
                            Duration = Seconds(args[index], Value(), NetDoctorLimits.MinimumSamplingDuration, NetDoctorLimits.MaximumSamplingDuration, out error),
                        };
                        break;
                    case "--load-seconds":
                        options = options with
                        {
                            LoadDuration = Seconds(args[index], Value(), NetDoctorLimits.MinimumLoadDuration, NetDoctorLimits.MaximumLoadDuration, out error),
                        };
                        break;
                    case "--interval":
                        options = options with
                        {
                            Interval = Milliseconds(args[index], Value(), NetDoctorLimits.MinimumSampleInterval, NetDoctorLimits.MaximumSampleInterval, out error),
                        };
                        break;
                    case "--load-mb":
                        options = options with
                        {
                            LoadBytes = Megabytes(args[index], Value(), out error),
                        };
                        break;
                    case "--load-direction":
                        LoadDirection? direction = Value() switch
                        {
                            "download" => LoadDirection.Download,
                            "upload" => LoadDirection.Upload,
                            "both" => LoadDirection.Both,
                            _ => null,
                        };
                        if (direction is null)
                        {
                            error = "--load-direction must be followed by 'download', 'upload' or 'both'.";
                            return null;
                        }

                        options = options with { LoadDirection = direction };
                        break;
                    case "--load-url":
                        // The stored URL is the Uri's string form, which can differ from the typed
                        // text, for example in host letter case.
                        options = options with { LoadUrl = HttpsUrl(args[index], Value(), out error) };
                        break;
                    case "--upload-url":
                        options = options with { UploadUrl = HttpsUrl(args[index], Value(), out error) };
                        break;
                    case "--target":
                        // Target writes its own message when no value follows, so no option name
                        // is passed.
                        options = options with { Target = Target(Value(), out error) };
                        break;
                    default:
                        error = "Unknown option '" + DisplayText.Escape(args[index], 100) + "'.";
                        return null;
                }

                // Each value-taking case may have set error through its out parameter while
                // assigning null into options; this one check stops at the first such failure.
                if (error is not null)
                {
                    return null;
                }
            }
            else if (!commandGiven && Commands.TryGetValue(args[index], out Command command))
            {
                // Only the first command word counts. In "probes gaming" the second word goes to
                // the scenario branch, and in "diagnose gaming" it becomes an unexpected argument.
                options = options with { Command = command };
                commandGiven = true;
            }
            else if (options.Command is Command.Probes && !scenarioGiven)
            {
                // Reached only after "probes". Because commandGiven is already set, "diagnose" and
                // "gaming" land here rather than in the command table.
                DiagnosticScenario? scenario = args[index] switch
                {
                    "diagnose" => DiagnosticScenario.General,
                    "gaming" => DiagnosticScenario.Gaming,
                    _ => null,
                };
                if (scenario is null)
                {
                    error = "'netdoctor probes' describes 'diagnose' or 'gaming', not '" + DisplayText.Escape(args[index], 100) + "'.";
                    return null;
                }

                options = options with { ProbeScenario = scenario.Value };
                scenarioGiven = true;
            }
            else
            {
                // A stray word before any command is called an unknown command; after one, it is
                // an unexpected argument.
                error = commandGiven
                    ? "Unexpected argument '" + DisplayText.Escape(args[index], 100) + "'."
                    : "Unknown command '" + DisplayText.Escape(args[index], 100) + "'.";
                return null;
            }
        }

        // With no command word, diagnose runs, so "netdoctor --json" is a diagnose run.
        if (options.Command is Command.None)
        {
            options = options with { Command = Command.Diagnose };
        }

        if (options.ShowHelp || options.ShowVersion)
        {
            return options;
        }

        error = Validate(options);

        // The adapters command builds no test request, so normalization is skipped for it.
        if (error is null && options.Command is not Command.Adapters)
        {
            try
            {
                // The normalized result is discarded; the call is made only so that its
                // ArgumentException checks can reject the options.
                _ = RequestNormalizer.Normalize(options.ToRequest(AdapterSelection.Automatic, includeLoad: true));
            }
            catch (ArgumentException exception)
            {
                // ArgumentException.Message appends " (Parameter 'name')" when ParamName is set;
                // stripping it leaves only the sentence meant for the user.
                string? parameter = exception.ParamName;
                error = parameter is null
                    ? exception.Message
                    : exception.Message.Replace(" (Parameter '" + parameter + "')", string.Empty, StringComparison.Ordinal);
            }
        }

        return error is null ? options : null;
    }

    /// <summary>
    /// Returns the first broken rule or null. Cross-option rules run before per-command ones, and
    /// that order decides which message appears when several rules are broken.
    /// </summary>
    private static string? Validate(CommandLineOptions options)
    {
        if (options.Yes && !options.Loaded)
        {
            return "--yes confirms the loaded-latency test; it applies only together with --loaded.";
        }

        // Without --loaded the tuning options would be silently ignored; saying so is the only
        // way the person notices their mistake.
        if (options.HasLoadOptions && !options.Loaded)
        {
            return "--load-direction, --load-seconds, --load-mb, --load-url and --upload-url refine the loaded-latency test; add --loaded to run it.";
        }

        // The transfer cannot be bounded the way --local-only bounds every other test, so the two
        // are mutually exclusive rather than one of them silently winning.
        if (options.Loaded && options.LocalOnly)
        {
            return "--loaded transfers data with a public server, which --local-only does not permit; use one or the other.";
        }

        // A null direction also fails here, so "--loaded --upload-url …" without --load-direction
        // is rejected.
        if (options.UploadUrl is not null
            && options.LoadDirection is not (LoadDirection.Upload or LoadDirection.Both))
        {
            return "--upload-url applies only with --load-direction upload or both.";
        }

        // A null direction passes, so --load-url works without --load-direction.
        if (options.LoadUrl is not null && options.LoadDirection is LoadDirection.Upload)
        {
            return "--load-url is the download URL; with --load-direction upload use --upload-url.";
        }

        // Cases with when guards are tried in order. A command whose guards all fail falls through
        // to the plain case that accepts it.
        switch (options.Command)
        {
            case Command.Diagnose when options.HasGamingOptions:
                return "--duration, --interval, --target, --loaded and the load options apply to 'netdoctor gaming' only.";
            case Command.Gaming when options.ControlDns is not null:
                return "--control-dns applies to 'netdoctor diagnose' only; the gaming test does not compare DNS servers.";
            case Command.Adapters when options.Adapter is not null
                || options.LocalOnly
                || options.NoCompare
                || options.Timeout is not null
                || options.WifiDetails
                || options.ControlDns is not null
                || options.HasGamingOptions:
                return "'netdoctor adapters' only reads the configuration; it accepts --json and --verbose only.";
            case Command.Probes when options.Yes:
                return "'netdoctor probes' only describes the probes; it never runs a test, so --yes does not apply.";
            case Command.Probes when options.ProbeScenario is DiagnosticScenario.Gaming
                && options.ControlDns is not null:
                return "--control-dns applies to 'netdoctor probes diagnose' only; the gaming test does not compare DNS servers.";
            case Command.Probes when options.ProbeScenario is DiagnosticScenario.General
                && options.HasGamingOptions:
                return "--duration, --interval, --target, --loaded and the load options apply to 'netdoctor probes gaming' only.";
            case Command.Diagnose or Command.Gaming or Command.Adapters or Command.Probes:
                return null;
            default:
                // Reached only by a Command value not named above, since None was already replaced
                // by Diagnose.
                return "Unknown command.";
        }
    }

    /// <summary>
    /// Splits "host", "host:port" or "[ipv6]:port", then lets RequestNormalizer.ValidateEndpoint
    /// judge the result. For example, "example.com:443" gives host example.com and port 443, "::1"
    /// has two colons and stays a host with no port, and "[::1]:53" gives host ::1 and port 53.
    /// </summary>
    internal static UserEndpoint? Target(string? text, out string? error)
    {
        error = null;
        if (text is null)
        {
            error = "--target must be followed by a host name or IP address, optionally with :port.";
            return null;
        }

        // Only a single trailing ":port" is a port. A bare IPv6 address is written with several
        // colons, so it must not be taken for one, and a bracketed one keeps its own port.
        var host = text;
        string? portText = null;
        if (text.StartsWith('['))
        {
            var end = text.IndexOf(']', StringComparison.Ordinal);
            if (end < 0)
            {
                error = "--target: an IPv6 address in brackets needs a closing ']'.";
                return null;
            }

            host = text[1..end];
            // The text after ']' may be empty or ":port"; "[::1]x" is rejected.
            var rest = text[(end + 1)..];
            if (rest.Length > 0)
            {
                if (rest[0] != ':')
                {
                    error = "--target: after ']' only ':port' may follow.";
                    return null;
                }

                // "[::1]:" leaves an empty port text, which then fails the number check below.
                portText = rest[1..];
            }
        }
        else if (text.Count(character => character == ':') == 1)
        {
            // Exactly one colon means "host:port"; zero or several colons leave the whole text as
            // the host.
            var colon = text.IndexOf(':', StringComparison.Ordinal);
            host = text[..colon];
            portText = text[(colon + 1)..];
        }

        int? port = null;
        if (portText is not null)
        {
            // NumberStyles.None refuses signs and whitespace, so "+80" and " 80" fail, and the
            // range check rejects port 0.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value is < 1 or > 65535)
            {
                error = "--target: the port must be a number between 1 and 65535.";
                return null;
            }

            port = value;
        }

        // The text inside brackets must parse as an IP address; a bracketed host name is refused.
        if (text.StartsWith('[') && !IPAddress.TryParse(host, out _))
        {
            error = "--target: only an IPv6 address may be written in brackets.";
            return null;
        }

        var endpoint = new UserEndpoint(host) { Port = port };

        // ValidateEndpoint's own message is replaced by one that echoes the whole input.
        try
        {
            RequestNormalizer.ValidateEndpoint(endpoint);
        }
        catch (ArgumentException)
        {
            error = "--target must be a plain host name or IP address, optionally with :port, not '" + DisplayText.Escape(text, 100) + "'.";
            return null;
        }

        return endpoint;
    }

    /// <summary>
    /// AllowDecimalPoint alone rejects signs, exponents, group separators and whitespace: "2.5"
    /// parses, while "-1", "1e3" and "1,5" do not. Both limits are inclusive, and null text fails
    /// TryParse.
    /// </summary>
    private static TimeSpan? Seconds(string option, string? text, TimeSpan minimum, TimeSpan maximum, out string? error)
    {
        error = null;
        if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value)
            || value < minimum.TotalSeconds
            || value > maximum.TotalSeconds)
        {
            // Limits print with up to three decimals, so 0.5 shows as "0.5" and 30 as "30".
            error = option + " must be followed by a number of seconds from "
                + minimum.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " to "
                + maximum.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + ".";
            return null;
        }

        return TimeSpan.FromSeconds(value);
    }

    /// <summary>
    /// Whole numbers only: "250" parses but "250.0" does not. The int is compared against the
    /// limits' TotalMilliseconds, both ends inclusive.
    /// </summary>
    private static TimeSpan? Milliseconds(string option, string? text, TimeSpan minimum, TimeSpan maximum, out string? error)
    {
        error = null;
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            || value < minimum.TotalMilliseconds
            || value > maximum.TotalMilliseconds)
        {
            error = option + " must be followed by a number of milliseconds from "
                + minimum.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " to "
                + maximum.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + ".";
            return null;
        }

        return TimeSpan.FromMilliseconds(value);
    }

    /// <summary>
    /// Accepts decimal megabytes from 5 to 1000 inclusive and returns bytes. For example, "12.5"
    /// gives 12,500,000 and "1000" gives 1,000,000,000, well inside long.
    /// </summary>
    private static long? Megabytes(string option, string? text, out string? error)
    {
        error = null;
        // 1 MB is one million bytes, matching how network speeds are normally quoted.
        const double Megabyte = 1000.0 * 1000.0;
        const double minimum = 5;
        const double maximum = 1000;
        if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value)
            || value < minimum
            || value > maximum)
        {
            error = option + " must be followed by a number of megabytes (1 MB = 1,000,000 bytes) from "
                + minimum.ToString("0", CultureInfo.InvariantCulture) + " to "
                + maximum.ToString("0", CultureInfo.InvariantCulture) + ".";
            return null;
        }

        // Math.Round's default midpoint rule rounds to even, so a value landing on .5 byte goes to
        // the nearest even byte count.
        return (long)Math.Round(value * Megabyte);
    }

    private static string? HttpsUrl(string option, string? text, out string? error)
    {
        error = null;
        if (text is null
            || !Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            error = option + " must be followed by an absolute https URL without a user name, password or fragment.";
            return null;
        }

        return uri.ToString();
    }

    /// <summary>
    /// Always returns null, so it can sit on the right of ?? and still set error.
    /// </summary>
    private static string? Missing(string option, string what, out string? error)
    {
        error = option + " must be followed by " + what + ".";
        return null;
    }

    /// <summary>
    /// Any token of two or more characters starting with '-' counts, plus "/?". A lone "-" is a
    /// positional word, while "-5" counts as an option.
    /// </summary>
    private static bool IsOption(string argument) => (argument.Length > 1 && argument[0] == '-') || argument == "/?";
}
