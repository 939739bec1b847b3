/*
 * Turns a raw diagnostic request into one the run can use as is. Normalize checks every enum, the
 * adapter identifier, each duration, the byte limit, the endpoint and the load URLs, and throws
 * ArgumentException at the first value out of bounds. It then fills in the default load URLs, the
 * time limit and automatic adapter selection. It calls DefaultTimeLimit only after the
 * loaded-latency options pass their checks, so the default is built from accepted durations alone.
 * ForReport is separate: it cuts each load URL down with Sanitized for sharing, while the
 * normalized request keeps the full URL.
 */
using System.Globalization;
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;

namespace NetDoctor.Core.Engine;

/// <summary>
/// Everything applied to a user's request before any probe or provider sees it, explicit about
/// each default. Unlike a routine command runner, which leaves unset timeouts to limits inside
/// the called tools, NetDoctor's behavior should never depend on another program's hidden
/// defaults, so every bound here is written down and tested.
/// </summary>
public static class RequestNormalizer
{
    /// <summary>
    /// Validates a request's bounds and fills defaults the orchestrator relies on afterwards, so
    /// no downstream code has to guess. Throws <see cref="ArgumentException"/> for user input
    /// that is syntactically valid but outside the documented limits.
    /// </summary>
    public static DiagnosticRequest Normalize(DiagnosticRequest request)
    {
        // Adapter, Probes and Gaming are dereferenced below without further checks, so each is
        // required before any limit is tested.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Adapter);
        ArgumentNullException.ThrowIfNull(request.Probes);
        ArgumentNullException.ThrowIfNull(request.Gaming);

        // A caller, this one included, can hold a request built from a newer enum, and nothing
        // then says what the run was asked to do. The comparisons below would quietly take
        // their general path and the report would say something other than what ran.
        if (!Enum.IsDefined(request.Scenario))
        {
            throw new ArgumentException("The scenario is not a known value.", nameof(request));
        }
        if (!Enum.IsDefined(request.Probes.ControlDns))
        {
            throw new ArgumentException("The control DNS mode is not a known value.", nameof(request));
        }

        var adapterId = request.Adapter.AdapterId;
        // A null identifier means no adapter was chosen and is later mapped to automatic
        // selection. An identifier that is present but empty or whitespace-only throws instead of
        // being treated the same way.
        if (adapterId != null && string.IsNullOrWhiteSpace(adapterId))
        {
            throw new ArgumentException("The selected adapter identifier is empty.", nameof(request));
        }

        var gaming = request.Gaming;
        InRange(gaming.SamplingDuration, NetDoctorLimits.MinimumSamplingDuration, NetDoctorLimits.MaximumSamplingDuration, "sampling duration");
        InRange(gaming.SampleInterval, NetDoctorLimits.MinimumSampleInterval, NetDoctorLimits.MaximumSampleInterval, "sample interval");

        // A missing endpoint is allowed and stays missing. Only an endpoint the user supplied is
        // checked, and it is never rewritten.
        if (gaming.Endpoint is { } endpoint)
        {
            ValidateEndpoint(endpoint);
        }

        var load = gaming.LoadedLatency;
        if (load is not null)
        {
            if (!Enum.IsDefined(load.Direction))
            {
                throw new ArgumentException("The load direction is not a known value.", nameof(request));
            }
            InRange(load.MaxDuration, NetDoctorLimits.MinimumLoadDuration, NetDoctorLimits.MaximumLoadDuration, "load duration");
            // The byte bound is inclusive at both ends: 5,000,000 and 1,000,000,000 pass, while
            // 4,999,999 throws.
            if (load.MaxBytes is < NetDoctorLimits.MinimumLoadBytes or > NetDoctorLimits.MaximumLoadBytes)
            {
                throw new ArgumentException($"The load data limit must be between {NetDoctorLimits.MinimumLoadBytes} and {NetDoctorLimits.MaximumLoadBytes} bytes.", nameof(request));
            }
            // Each URL is handled on its own. A null URL takes the catalog default, but a URL that
            // is present and unacceptable throws, so a bad user value is never silently replaced.
            load = load with
            {
                // https is checked here rather than in ProbeCatalog, whose callers are
                // tests and tools rather than user input.
                DownloadUrl = ValidateLoadUrl(load.DownloadUrl) ?? ProbeCatalog.DefaultDownloadUrl.ToString(),
                UploadUrl = ValidateLoadUrl(load.UploadUrl) ?? ProbeCatalog.DefaultUploadUrl.ToString(),
            };
        }
        gaming = gaming with { LoadedLatency = load };

        // An explicit limit is kept as given, but it and the default both go through the range
        // check. Example: gaming with a 30-second sampling window and 10 seconds of load in both
        // directions defaults to the general limit plus 30 plus 2 × 10, which is 50 seconds above
        // the general limit, unless that passes the maximum.
        var timeLimit = request.TimeLimit ?? DefaultTimeLimit(request.Scenario, gaming);
        InRange(timeLimit, NetDoctorLimits.MinimumTimeLimit, NetDoctorLimits.MaximumTimeLimit, "time limit");

        return request with
        {
            Gaming = gaming,
            TimeLimit = timeLimit,
            // A cleaner empty form of the same request.
            Adapter = request.Adapter.AdapterId is null ? AdapterSelection.Automatic : request.Adapter,
        };
    }

    /// <summary>
    /// The request as it belongs in a shared report. A load URL's query can carry a signature
    /// that authorizes access to a specific object, so only its scheme, host and path are kept;
    /// the host usually tells what was measured without it. <see cref="Normalize"/> keeps the
    /// full URL on the <i>request</i>, which is what actually runs the load.
    /// </summary>
    public static DiagnosticRequest ForReport(DiagnosticRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // ForReport does not require a normalized request, so Gaming may be null here. With no
        // gaming options or no loaded-latency options there is nothing to strip, and the same
        // instance is returned.
        if (request.Gaming?.LoadedLatency is not { } load)
        {
            return request;
        }
        return request with
        {
            Gaming = request.Gaming with
            {
                LoadedLatency = load with
                {
                    DownloadUrl = Sanitized(load.DownloadUrl),
                    UploadUrl = Sanitized(load.UploadUrl),
                },
            },
        };
    }

    internal static string? Sanitized(string? url) =>
        url is null ? null
        : Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path)
        : null;

    /// <summary>
    /// The default total time limit for a scenario: the general limit for a general diagnosis,
    /// and for gaming the general limit plus the sampling window and the loaded-latency
    /// durations, capped at the maximum time limit. A caller can always override it.
    /// </summary>
    public static TimeSpan DefaultTimeLimit(DiagnosticScenario scenario, GamingOptions gaming)
    {
        ArgumentNullException.ThrowIfNull(gaming);
        if (scenario is not DiagnosticScenario.Gaming)
        {
            return NetDoctorLimits.DefaultGeneralTimeLimit;
        }

        var limit = NetDoctorLimits.DefaultGeneralTimeLimit + gaming.SamplingDuration;
        if (gaming.LoadedLatency is { } load)
        {
            // Up and down run separately, each bounded by its own duration.
            var directions = load.Direction == LoadDirection.Both ? 2 : 1;
            limit += load.MaxDuration * directions;
        }

        // Only the upper end is capped. When the sum passes the maximum, the maximum itself is
        // returned, so a default never fails the inclusive upper check in Normalize.
        return limit > NetDoctorLimits.MaximumTimeLimit ? NetDoctorLimits.MaximumTimeLimit : limit;
    }

    /// <summary>
    /// Rejects a user endpoint that is not a plain host name or IP address, or whose port
    /// lies outside the valid range.
    /// </summary>
    public static void ValidateEndpoint(UserEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var host = endpoint.Host;
        // A name that is not an IP address must have DNS-name syntax, which keeps
        // schemes, ports, paths and escapes out of the endpoint's requests.
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253)
        {
            throw new ArgumentException("The endpoint must be a host name or an IP address.", nameof(endpoint));
        }
        // The 253-character and blank checks run first, so an overlong or empty value fails with
        // the general message before this test. An address that IPAddress accepts skips the
        // DNS-name test.
        if (!IPAddress.TryParse(host, out _) && Uri.CheckHostName(host) is not UriHostNameType.Dns)
        {
            throw new ArgumentException("The endpoint must be a plain host name or IP address, without a scheme, port or path.", nameof(endpoint));
        }
        // The port is optional and a null port skips the check; 0 and 65536 both throw.
        if (endpoint.Port is { } port && port is < 1 or > 65535)
        {
            throw new ArgumentException("The endpoint port must be between 1 and 65535.", nameof(endpoint));
        }
    }

    /// <summary>
    /// A load target is an absolute https URL without user information or a fragment, and
    /// nothing else. Null means no target was given.
    /// </summary>
    private static string? ValidateLoadUrl(string? url)
    {
        if (url is null)
        {
            return null;
        }
        // Each condition throws on its own: a relative URL, an http URL, one with user information
        // such as user:pass@, or one with a fragment.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw new ArgumentException("A load URL must be an absolute https URL without user information or fragment.", nameof(url));
        }
        // Returns the parsed Uri's string form, so the request carries the canonical text rather
        // than the user's original spelling.
        return uri.ToString();
    }

    private static void InRange(TimeSpan value, TimeSpan minimum, TimeSpan maximum, string what)
    {
        if (value < minimum || value > maximum)
        {
            // Bounds are inclusive and are printed in seconds with up to three decimals in
            // invariant culture. So 250 milliseconds reads 0.25 and 90 seconds reads 90, whatever
            // the user's locale.
            throw new ArgumentException(
                $"The {what} must be between {minimum.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)} and {maximum.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)} seconds.",
                nameof(value));
        }
    }
}
