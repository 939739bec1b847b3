/*
 * Turns the endpoint text box into a UserEndpoint or a user-facing error message. The text is
 * trimmed, bounded in length, and refused if it looks like a URL or path. It is then split into
 * host and optional port by bracket and colon rules. The result goes to
 * RequestNormalizer.ValidateEndpoint, whose ArgumentException becomes one generic message. A null
 * return with a null error means the box was blank; a null return with an error means the input
 * was refused.
 */
using System.Globalization;
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Engine;

namespace NetDoctor.Presentation.Input;

/// <summary>
/// Parses the endpoint text box. Accepts only a host name, an IP address, or a
/// bracketed IPv6 address, each with an optional port — never a URL.
/// </summary>
public static class EndpointInput
{
    public const int MaximumLength = 300;

    /// <summary>
    /// Returns null with no error for blank input. Sets error — and returns
    /// null — for an invalid value.
    /// </summary>
    public static UserEndpoint? Parse(string? text, out string? error)
    {
        error = null;
        // Trimming comes before every check, so surrounding spaces never count toward
        // MaximumLength or end up in the host.
        var value = (text ?? string.Empty).Trim();
        if (value.Length == 0) return null;

        if (value.Length > MaximumLength)
        {
            error = "That is too long for a host name or address.";
            return null;
        }

        if (value.Contains("://", StringComparison.Ordinal) ||
            value.Contains('/', StringComparison.Ordinal))
        {
            error = "Enter only a host name or address, without http:// or a path.";
            return null;
        }

        var host = value;
        string? portText = null;
        if (value.StartsWith('['))
        {
            var end = value.IndexOf(']', StringComparison.Ordinal);
            if (end < 0)
            {
                error = "An IPv6 address in brackets needs a closing ].";
                return null;
            }
            // Example: for "[::1]:8080", end is 4, host becomes "::1" and rest becomes ":8080".
            host = value[1..end];
            var rest = value[(end + 1)..];
            if (rest.Length > 0)
            {
                if (!rest.StartsWith(':'))
                {
                    error = "After ] only :port may follow.";
                    return null;
                }
                portText = rest[1..];
            }
            if (!IPAddress.TryParse(host, out var literal) ||
                literal.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                error = "Only an IPv6 address may be written in brackets.";
                return null;
            }
        }
        else if (value.Count(character => character == ':') == 1)
        {
            // Exactly one colon can be nothing but host:port; zero gives a plain
            // host or IPv6 literal, and more than one without brackets is IPv6.
            var separator = value.IndexOf(':', StringComparison.Ordinal);
            host = value[..separator];
            portText = value[(separator + 1)..];
        }

        int? port = null;
        if (portText is not null)
        {
            // NumberStyles.None allows digits only, so signs, spaces and group separators fail. An
            // empty port as in "host:" fails, an overflowing number fails, and 0 or 65536 fall
            // outside the range.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ||
                number is < 1 or > IPEndPoint.MaxPort)
            {
                error = "The port must be a number from 1 to 65535.";
                return null;
            }
            port = number;
        }

        var endpoint = new UserEndpoint(host) { Port = port };
        try
        {
            RequestNormalizer.ValidateEndpoint(endpoint);
        }
        catch (ArgumentException)
        {
            error = "Enter a host name (such as game.example.com) or an IP address, optionally with :port.";
            return null;
        }
        return endpoint;
    }
}
