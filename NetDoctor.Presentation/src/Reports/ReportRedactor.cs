/*
 * Replaces identifying values in a diagnostic report with bracketed placeholders and returns a new
 * report. Redact first builds a RedactionPlan from the typed report. The plan collects tokens in a
 * fixed order, so the first registration of a value fixes its label and number. Redact then
 * serializes the report to a JSON tree, rewrites every string in it and deserializes the result.
 * Each string is matched as a whole value, then searched with one cached regex per token kind,
 * then scanned for ellipsis-shortened beginnings of long tokens. The plan's dictionaries are
 * filled only while the plan is built and only read while it is applied; every new registration
 * clears the cached patterns.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NetDoctor.Contracts;
using NetDoctor.Core;
using NetDoctor.Core.Net;

namespace NetDoctor.Presentation.Reports;

/// <summary>
/// Holds no state, so each call builds its own plan.
/// </summary>
public static class ReportRedactor
{
    /// <summary>
    /// The input report is not changed: placeholders are written into a JSON copy that is read back
    /// as a new DiagnosticReport, so every string property at any depth is covered without being
    /// named.
    /// </summary>
    public static DiagnosticReport Redact(DiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The plan is built from the typed report before serialization, because deciding what is
        // identifying needs the report's structure: roles, resolver kinds and the inventory.
        var plan = RedactionPlan.For(report);
        var root = JsonSerializer.SerializeToNode(report, NetDoctorJson.Options)
            ?? throw new InvalidOperationException("The report could not be read.");
        plan.Apply(root);
        return root.Deserialize<DiagnosticReport>(NetDoctorJson.Options)
            ?? throw new InvalidOperationException("The redacted report could not be read back.");
    }

    /// <summary>
    /// Maps each token to one placeholder and applies that mapping to a JSON tree. Tokens arrive
    /// through helpers that parse, filter and label them, and every helper ends in Add.
    /// </summary>
    private sealed class RedactionPlan
    {
        private const string Ellipsis = "...";
        /// <summary>
        /// Shortest run before an ellipsis that is compared with a token's beginning; a token must
        /// be longer than this to be matched that way at all.
        /// </summary>
        private const int MinimumShortenedLength = 4;

        /// <summary>
        /// A search that runs longer than this throws RegexMatchTimeoutException, and Redact then
        /// returns no result.
        /// </summary>
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Order in which the per-kind patterns run over a string. Exact forms, including escaped
        /// and truncated quotes, are replaced before name and address searches could replace part
        /// of them.
        /// </summary>
        private static readonly TokenKind[] KindOrder = [TokenKind.Exact, TokenKind.Name, TokenKind.Ipv6, TokenKind.Ipv4];

        /// <summary>
        /// Each length is passed to DisplayText.Escape, and every truncated form it produces is
        /// registered as well.
        /// </summary>
        private static readonly int[] EngineQuoteLengths = [60, 80, 120, 160, 200, 256];

        // The contract's enum names appear as values throughout the report, so a
        // token equal to one of them is never removed.
        private static readonly HashSet<string> ContractWords = typeof(DiagnosticReport).Assembly.GetTypes()
            .Where(type => type.IsEnum)
            .SelectMany(type => Enum.GetNames(type))
            .Select(JsonNamingPolicy.CamelCase.ConvertName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whole-value lookup, checked before any search. It holds the token, its escaped and
        /// truncated forms and, for domain names, the untrimmed original spelling.
        /// </summary>
        private readonly Dictionary<string, string> _whole = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tokens searched for inside longer strings; the kind selects the pattern and its boundary
        /// rules.
        /// </summary>
        private readonly Dictionary<string, (string Placeholder, TokenKind Kind)> _inText = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last number used per label, so each label counts on its own: the second distinct DNS
        /// suffix becomes "[DNS suffix 2]" whatever other tokens were registered in between.
        /// </summary>
        private readonly Dictionary<string, int> _counters = new(StringComparer.Ordinal);
        /// <summary>
        /// Token to placeholder, ignoring case, so every spelling and every form of one value share
        /// a placeholder and a number.
        /// </summary>
        private readonly Dictionary<string, string> _placeholderOf = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Escaped token forms whose shortened beginnings ReplaceShortened matches, kept in
        /// registration order.
        /// </summary>
        private readonly List<(string Prefix, string Placeholder)> _shortenable = [];
        /// <summary>
        /// Built lazily by Patterns and reset to null by every registration.
        /// </summary>
        private List<Regex>? _patterns;

        /// <summary>
        /// Registration order matters because PlaceholderFor keeps the first placeholder given to a
        /// token. An address that is both this computer's and a DNS server keeps the own-address
        /// label, and the named endpoint's answers keep the endpoint label rather than the generic
        /// address labels.
        /// </summary>
        public static RedactionPlan For(DiagnosticReport report)
        {
            var plan = new RedactionPlan();
            var inventory = report.Inventory;

            // Every address of this computer, from the inventory and from every
            // path a probe or connection took.
            foreach (var adapter in inventory?.Adapters ?? [])
            {
                // Both configurations are optional; a null one contributes nothing.
                foreach (var configuration in new[] { adapter.IPv4, adapter.IPv6 })
                {
                    foreach (var address in configuration?.Addresses ?? [])
                    {
                        plan.OwnAddress(address.Address);
                    }
                }
            }

            // Source addresses are always this computer's, so they are registered even when they
            // are private, and IsIdentifying is never consulted for them.
            foreach (var path in report.Paths)
            {
                plan.OwnAddress(path.SourceAddress);
            }

            foreach (var probePath in ProbePaths(report.Evidence))
            {
                plan.OwnAddress(probePath.SourceAddress);
            }

            // A named endpoint identifies the person as precisely as any address.
            var endpoint = report.Request.Gaming.Endpoint;
            if (endpoint is not null)
            {
                // Unnumbered: the endpoint host and all of its resolved addresses read "[the
                // endpoint you named]".
                plan.Add(endpoint.Host, "the endpoint you named", TokenKind.Name, numbered: false);
                foreach (var answer in report.Evidence.Dns
                    .Where(d => string.Equals(d.QueryName, endpoint.Host, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(d => d.Answers))
                {
                    // identifyingOnly is false, so even a private answer is removed, because it is
                    // what the named host resolves to.
                    plan.Address(answer, "the endpoint you named", identifyingOnly: false, numbered: false);
                }

                // Targets probed in the user-target role are addresses of the named endpoint.
                foreach (var reachable in report.Evidence.Reachability
                    .Where(r => r.Role == TargetRole.UserEndpoint).Select(r => r.Target)
                    .Concat(report.Evidence.Latency
                        .Where(l => l.Role == TargetRole.UserEndpoint).Select(l => l.Target)))
                {
                    plan.Address(reachable, "the endpoint you named", identifyingOnly: false, numbered: false);
                }
            }

            // Configuration addresses pass through IsIdentifying. Private, loopback and probe
            // catalog addresses stay readable, and only the rest are numbered as "[IPv4 address
            // n]" or "[IPv6 address n]".
            foreach (var adapter in inventory?.Adapters ?? [])
            {
                foreach (var configuration in new[] { adapter.IPv4, adapter.IPv6 })
                {
                    if (configuration is null)
                    {
                        continue;
                    }

                    foreach (var address in configuration.Gateways
                        .Concat(configuration.DnsServers)
                        .Append(configuration.DhcpServer ?? string.Empty))
                    {
                        plan.ConfigurationAddress(address);
                    }
                }
            }

            foreach (var route in inventory?.Routes ?? [])
            {
                plan.ConfigurationAddress(route.NextHop);
                // Only the address part of a prefix such as a.b.c.d/24 is registered; a
                // destination without a slash is used whole.
                plan.ConfigurationAddress(route.Destination.Split('/')[0]);
            }

            foreach (var rule in inventory?.DnsPolicies ?? [])
            {
                foreach (var address in rule.DnsServers)
                {
                    plan.ConfigurationAddress(address);
                }
            }

            foreach (var path in report.Paths)
            {
                plan.ConfigurationAddress(path.Gateway);
                foreach (var route in path.OtherDefaultRoutes)
                {
                    plan.ConfigurationAddress(route.NextHop);
                }
            }

            foreach (var probePath in ProbePaths(report.Evidence))
            {
                plan.ConfigurationAddress(probePath.NextHop);
            }

            foreach (var entry in report.Evidence.Neighbors)
            {
                plan.ConfigurationAddress(entry.Address);
            }

            // Only servers of the network's own resolvers are considered; other resolver kinds are
            // skipped.
            foreach (var observation in report.Evidence.Dns.Where(d => d.Resolver == DnsResolverKind.ConfiguredServer))
            {
                plan.ConfigurationAddress(observation.Server);
            }

            // Targets in the gateway role belong to this network; targets in other roles are the
            // probes' own destinations.
            foreach (var reachable in report.Evidence.Reachability
                .Where(r => r.Role is TargetRole.Gateway)
                .Select(r => r.Target))
            {
                plan.ConfigurationAddress(reachable);
            }

            foreach (var probe in report.Evidence.Latency.Where(l => l.Role == TargetRole.Gateway).Select(l => l.Target))
            {
                plan.ConfigurationAddress(probe);
            }

            // Adapter identifiers, from every place the report names one.
            var adapterIds = (inventory?.Adapters.Select(a => a.Id) ?? Enumerable.Empty<string>())
                .Append(report.Request.Adapter.AdapterId)
                .Concat(report.Paths.Select(p => p.AdapterId))
                .Concat(report.Paths.SelectMany(p => p.OtherDefaultRoutes)
                    .Concat(inventory?.Routes ?? [])
                    .Select(r => r.AdapterId))
                .Concat(ProbePaths(report.Evidence).Select(p => p.AdapterId))
                .Concat(report.Evidence.Neighbors.Select(n => n.AdapterId))
                .Concat(report.Evidence.Traffic.Select(t => t.AdapterId))
                .Concat(report.Evidence.Changes.Select(c => c.AdapterId));
            // The sequence may repeat an identifier or contain nulls. AdapterId skips blanks, and
            // PlaceholderFor reuses the first placeholder, so a duplicate adds nothing new.
            foreach (var id in adapterIds)
            {
                plan.AdapterId(id);
            }

            // Connection-specific DNS suffixes and policy namespaces.
            foreach (var network in inventory?.Adapters ?? [])
            {
                plan.DomainName(network.DnsSuffix, "DNS suffix");
            }

            foreach (var rule in inventory?.DnsPolicies ?? [])
            {
                foreach (var space in rule.Namespaces)
                {
                    plan.DomainName(space, "policy namespace");
                }
            }

            var proxy = inventory?.Proxy;
            if (proxy is not null)
            {
                if (proxy.AutoConfigUrl is { } script)
                {
                    // The full script URL is an unnumbered exact token. Its host is registered as
                    // well, so the host is also found inside other text.
                    plan.Add(script, "proxy configuration script", TokenKind.Exact, numbered: false);
                    if (Uri.TryCreate(script, UriKind.Absolute, out var scriptLocation))
                    {
                        plan.Host(scriptLocation.Host, "proxy configuration server");
                    }
                }

                foreach (var manual in proxy.ManualProxies)
                {
                    plan.Proxy(manual);
                }

                if (proxy.WinHttpProxy is { } serviceProxy)
                {
                    plan.Add(serviceProxy, "Windows service proxy", TokenKind.Exact, numbered: false);
                    // After splitting on ';', space and '=', only pieces containing a colon are
                    // kept, such as the name:port part of a protocol=name:port entry, and each is
                    // registered as a proxy.
                    foreach (var entry in serviceProxy.Split(';', ' ', '=')
                        .Where(p => p.Contains(':', StringComparison.Ordinal)))
                    {
                        plan.Proxy(entry);
                    }
                }

                foreach (var entry in proxy.BypassList)
                {
                    plan.Bypass(entry);
                }
            }

            foreach (var observation in report.Evidence.Http)
            {
                plan.Proxy(observation.ProxyUsed);
                plan.Host(observation.RedirectHost, "redirect host");
                // Issuers of certificates without listed problems are kept. An issuer shorter than
                // four characters is registered as Exact, so it is replaced as a whole value and,
                // from three characters on, also found by an unbounded search.
                if (observation.Tls is { } tls
                    && tls.CertificateProblems is { Count: > 0 } && tls.Issuer is { } issuer)
                {
                    // The issuer of a certificate with problems may name the
                    // organization that intercepts the traffic, so it is removed
                    // wherever it appears.
                    plan.Add(
                        issuer,
                        "certificate issuer",
                        issuer.Length < MinimumShortenedLength ? TokenKind.Exact : TokenKind.Name,
                        numbered: true);
                }
            }

            foreach (var observation in report.Evidence.ProxyResolutions)
            {
                foreach (var entry in observation.Proxies)
                {
                    plan.Proxy(entry);
                }
            }

            // The load test down/upload URLs are entered per run, so they may
            // identify whoever runs the test the same way a named endpoint does.
            var loadTest = report.Request.Gaming.LoadedLatency;
            if (loadTest is not null)
            {
                // Only URLs whose host differs from the built-in default host are removed.
                plan.LoadServer(loadTest.DownloadUrl, ProbeCatalog.DefaultDownloadUrl);
                plan.LoadServer(loadTest.UploadUrl, ProbeCatalog.DefaultUploadUrl);
            }

            // Load observations against the default hosts are left alone; any other server host is
            // removed.
            foreach (var observation in report.Evidence.Load
                .Where(observation => !string.Equals(
                    observation.ServerHost, ProbeCatalog.DefaultDownloadUrl.Host, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(
                    observation.ServerHost, ProbeCatalog.DefaultUploadUrl.Host, StringComparison.OrdinalIgnoreCase)))
            {
                plan.Host(observation.ServerHost, "load test server");
            }

            return plan;
        }

        /// <summary>
        /// Walks the tree depth first and replaces every string value in objects and arrays.
        /// Property names, numbers, booleans and nulls are left unchanged.
        /// </summary>
        public void Apply(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                // Keys are copied to a list first, because assigning a property while enumerating
                // the object would invalidate the enumerator.
                foreach (var property in obj.Select(static property => property.Key).ToList())
                {
                    if (obj[property] is JsonValue { } text && text.TryGetValue<string>(out var value))
                    {
                        obj[property] = JsonValue.Create(Replace(value));
                    }
                    else if (obj[property] is { } child)
                    {
                        Apply(child);
                    }
                }
                return;
            }

            if (node is not JsonArray array)
            {
                return;
            }

            for (var i = 0; i < array.Count; i++)
            {
                if (array[i] is JsonValue { } text && text.TryGetValue<string>(out var value))
                {
                    array[i] = JsonValue.Create(Replace(value));
                }
                else if (array[i] is { } child)
                {
                    Apply(child);
                }
            }
        }

        private string Replace(string text)
        {
            // A value that is one of our tokens as a whole is replaced outright;
            // a duration or timestamp is never searched.
            if (_whole.TryGetValue(text, out var placeholder))
            {
                return placeholder;
            }

            // Example: "00:00:01.5000000" has 16 characters, starts with a digit and parses in
            // TimeSpan's "c" format, so it is returned unchanged even if it contains a registered
            // token. A timestamp must also have '-' at index 4 and 'T' at index 10.
            if (IsTypedValue(text))
            {
                return text;
            }

            // Each pattern runs on the output of the previous one, in KindOrder. A match is looked
            // up ignoring case, and a match with no mapping becomes "[removed]".
            foreach (var pattern in Patterns())
            {
                text = pattern.Replace(text, match =>
                    _inText.TryGetValue(match.Value, out var replacement) ? replacement.Placeholder : "[removed]");
            }

            return ReplaceShortened(text);
        }

        /// <summary>A duration or timestamp, which removal searches leave alone.</summary>
        private static bool IsTypedValue(string text) =>
            text.Length is >= 8 and <= 40 && char.IsAsciiDigit(text[0])
            && (TimeSpan.TryParseExact(text, "c", System.Globalization.CultureInfo.InvariantCulture, out _)
                || (text.Length >= 19 && text[4] == '-' && text[10] == 'T'
                    && DateTimeOffset.TryParse(
                        text, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out _)));

        /// <summary>
        /// The engine shortens a long value to its beginning followed by an
        /// ellipsis. A shortened run that begins one of our tokens is replaced,
        /// ellipsis included, by that token's placeholder.
        /// </summary>
        private string ReplaceShortened(string text)
        {
            // With no ellipsis, or with no shortenable token, there is nothing to scan.
            var ending = text.IndexOf(Ellipsis, StringComparison.Ordinal);
            if (ending < 0 || _shortenable.Count == 0)
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            // copiedThrough marks how much of text is already in result. It also stops the
            // backward walk, so a run never reaches into text that was already replaced.
            var copiedThrough = 0;
            while (ending >= 0)
            {
                // The run starts after the nearest boundary before the ellipsis, or
                // after a separator within it.
                var start = ending;
                while (start > copiedThrough && !IsRunBoundary(text[start - 1]))
                {
                    start--;
                }

                for (var beginning = start; beginning < ending; beginning++)
                {
                    if (beginning > start && !IsValueStart(text[beginning - 1]))
                    {
                        continue;
                    }

                    if (ending - beginning < MinimumShortenedLength)
                    {
                        continue;
                    }

                    var placeholder = ShortenedPlaceholder(text.AsSpan(beginning, ending - beginning));
                    if (placeholder is null)
                    {
                        continue;
                    }

                    result.Append(text, copiedThrough, beginning - copiedThrough).Append(placeholder);
                    // The ellipsis is consumed together with the run, so no "..." is left after
                    // the placeholder.
                    copiedThrough = ending + Ellipsis.Length;
                    break;
                }

                // The next search starts after this ellipsis whether or not a run matched.
                ending = text.IndexOf(Ellipsis, ending + Ellipsis.Length, StringComparison.Ordinal);
            }

            // When nothing matched, the original string is returned without a copy.
            return copiedThrough == 0
                ? text
                : result.Append(text, copiedThrough, text.Length - copiedThrough).ToString();
        }

        /// <summary>
        /// The placeholder of the token whose escaped form the shortened run begins.
        /// </summary>
        private string? ShortenedPlaceholder(ReadOnlySpan<char> beginning)
        {
            // A token matches only if it is strictly longer than the run and starts with it,
            // ignoring case; the first registered match wins.
            foreach (var (prefix, placeholder) in _shortenable)
            {
                if (prefix.Length <= beginning.Length
                    || !prefix.AsSpan().StartsWith(beginning, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return placeholder;
            }

            return null;
        }

        /// <summary>
        /// Characters that end a run when walking back from an ellipsis; a run never includes them.
        /// </summary>
        private static bool IsRunBoundary(char character) =>
            char.IsWhiteSpace(character) || character is '"' or '\'' or '(' or ')' or ',' or ';' or '<' or '>' or '[' or ']';

        /// <summary>A character after which a shortened value may begin.</summary>
        private static bool IsValueStart(char previous) =>
            previous is '*' or '.' or '/' or ':' or '=' or '@';

        /// <summary>
        /// Ipv4, Ipv6 and Name select boundary rules in Bounded; Exact is searched without
        /// boundaries.
        /// </summary>
        private enum TokenKind { Ipv4, Ipv6, Name, Exact }

        private List<Regex> Patterns()
        {
            // Registrations reset the cache, so the patterns are rebuilt at most once after the
            // plan is complete.
            if (_patterns is not null)
            {
                return _patterns;
            }

            // Tokens of one kind share a pattern. Longer alternatives come first, so
            // a token is not cut short by one of its own prefixes.
            var patterns = new List<Regex>();
            foreach (var kind in KindOrder)
            {
                var tokens = _inText
                    .Where(token => token.Value.Kind == kind)
                    .Select(token => token.Key)
                    // The ordinal order only keeps the pattern stable; each
                    // replacement comes from its own token's mapping.
                    .OrderByDescending(token => token.Length)
                    .ThenBy(token => token, StringComparer.Ordinal)
                    .ToArray();
                if (tokens.Length == 0)
                {
                    continue;
                }

                // Tokens are escaped, so dots and other special characters in them only match
                // literally.
                var alternatives = string.Join('|', tokens.Select(Regex.Escape));
                // IgnoreCase agrees with the case-insensitive dictionaries that each match is
                // looked up in.
                patterns.Add(new Regex(Bounded(alternatives, kind), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout));
            }

            return _patterns = patterns;
        }

        /// <summary>
        /// Keeps a removal search from changing part of a longer address or name.
        /// </summary>
        private static string Bounded(string alternatives, TokenKind kind) => kind switch
        {
            TokenKind.Ipv4 => $@"(?<![0-9A-Za-z.])(?:{alternatives})(?![0-9A-Za-z]|\.[0-9])",
            TokenKind.Ipv6 => $@"(?<![0-9A-Fa-f:.])(?:{alternatives})(?![0-9A-Fa-f:])",
            TokenKind.Name => $@"(?<![0-9A-Za-z_-])(?:{alternatives})(?![0-9A-Za-z_-]|\.[0-9A-Za-z])",
            _ => $@"(?:{alternatives})",
        };

        /// <summary>
        /// Returns the placeholder a token already has, in any case; otherwise makes one from the
        /// label, numbered per label when asked. Example: two distinct proxies get "[proxy 1]" and
        /// "[proxy 2]", and the first proxy seen again gets "[proxy 1]" back.
        /// </summary>
        private string PlaceholderFor(string token, string what, bool numbered)
        {
            if (_placeholderOf.TryGetValue(token, out var existing))
            {
                return existing;
            }

            string placeholder;
            if (numbered)
            {
                var next = _counters.TryGetValue(what, out var count) ? count + 1 : 1;
                _counters[what] = next;
                placeholder = $"[{what} {next}]";
            }
            else
            {
                placeholder = $"[{what}]";
            }

            _placeholderOf[token] = placeholder;
            return placeholder;
        }

        /// <summary>
        /// Registers one of our own tokens, together with each form in which the
        /// engine may show it.
        /// </summary>
        private void Add(string token, string what, TokenKind kind, bool numbered)
        {
            // Blank tokens and tokens equal to a contract enum name are ignored.
            if (string.IsNullOrWhiteSpace(token) || ContractWords.Contains(token))
            {
                return;
            }

            var placeholder = PlaceholderFor(token, what, numbered);
            // TryAdd keeps the first mapping of a form, in line with the first-wins rule of
            // PlaceholderFor.
            _whole.TryAdd(token, placeholder);
            // Exact tokens shorter than three characters are only replaced as whole values and are
            // never searched for inside text.
            if (kind != TokenKind.Exact || token.Length >= 3)
            {
                _inText.TryAdd(token, (placeholder, kind));
            }

            // The escaped form and each of the engine's quoted truncations map to
            // the same placeholder.
            var escaped = DisplayText.Escape(token, 1000);
            foreach (var truncation in EngineQuoteLengths
                .Select(length => DisplayText.Escape(token, length))
                .Append(escaped)
                .Distinct(StringComparer.Ordinal))
            {
                // A form identical to the token is already registered above.
                if (string.Equals(truncation, token, StringComparison.Ordinal))
                {
                    continue;
                }

                _whole.TryAdd(truncation, placeholder);
                _inText.TryAdd(truncation, (placeholder, TokenKind.Exact));
            }

            // Only tokens that are also searched in text and are longer than four characters can
            // be matched from a shortened beginning.
            if (_inText.ContainsKey(token)
                && token.Length > MinimumShortenedLength)
            {
                _shortenable.Add((escaped, placeholder));
            }

            // The cached patterns no longer cover the new token, so they are dropped.
            _patterns = null;
        }

        private void OwnAddress(string? text)
        {
            var parsed = Parse(text);
            if (parsed is null)
            {
                return;
            }

            var family = parsed.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
            // Own addresses skip IsIdentifying and get a numbered label per address family.
            Add(IpFacts.Format(parsed), $"this computer's {family} address", Kind(parsed), numbered: true);
        }

        private void ConfigurationAddress(string? text) => Address(text, null, identifyingOnly: true, numbered: true);

        private void Address(string? text, string? what, bool identifyingOnly, bool numbered)
        {
            var parsed = Parse(text);
            if (parsed is null)
            {
                return;
            }

            // Only ConfigurationAddress asks for the filter; the endpoint's addresses are removed
            // even when private.
            if (identifyingOnly && !IsIdentifying(parsed))
            {
                return;
            }

            var family = parsed.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
            Add(IpFacts.Format(parsed), what ?? $"{family} address", Kind(parsed), numbered);
        }

        private void AdapterId(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            // Braces are trimmed from both ends, so "{id}" and "id" share one placeholder: the
            // placeholder is made for the bare key and given to the braced form before Add looks
            // it up. The bare key is searched as a Name only when it has at least eight
            // characters.
            var bareId = id.Trim('{', '}');
            var placeholder = PlaceholderFor(bareId, "adapter", numbered: true);
            _placeholderOf.TryAdd(id, placeholder);
            Add(id, "adapter", TokenKind.Exact, numbered: true);

            // The identifier without its braces is searched for too, when it is
            // long enough to be specific.
            if (bareId.Length >= 8)
            {
                Add(bareId, "adapter", TokenKind.Name, numbered: true);
            }
        }

        private void DomainName(string? name, string what)
        {
            // Blank names and the root "." are skipped.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == ".")
            {
                return;
            }

            // Leading wildcards and dots are dropped, so "*.lan.corp" registers "lan.corp", while
            // the original spelling stays a whole-value match.
            var trimmed = name.Trim().TrimStart('*').TrimStart('.');
            if (trimmed.Length == 0)
            {
                return;
            }

            // A name with a dot is specific enough to remove wherever it appears;
            // a bare one is only replaced where it is a whole value.
            var dotted = trimmed.Contains('.', StringComparison.Ordinal) && trimmed.Length >= MinimumShortenedLength;
            var placeholder = PlaceholderFor(trimmed, what, numbered: true);
            _placeholderOf.TryAdd(name, placeholder);
            _whole.TryAdd(name, placeholder);
            Add(trimmed, what, dotted ? TokenKind.Name : TokenKind.Exact, numbered: true);
            // Add put the bare name into the in-text search and the shortenable list, so both are
            // taken back out and the patterns are rebuilt.
            if (!dotted)
            {
                _inText.Remove(trimmed);
                _shortenable.RemoveAll(entry => string.Equals(entry.Prefix, DisplayText.Escape(trimmed, 1000), StringComparison.Ordinal));
                _patterns = null;
            }
        }

        private void Host(string? host, string what)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return;
            }

            // An address host is registered under its formatted form with an address kind; any
            // other host is treated as a domain name with the same label.
            var address = Parse(host);
            if (address is not null)
            {
                Add(IpFacts.Format(address), what, Kind(address), numbered: true);
                return;
            }

            DomainName(host, what);
        }

        private void Proxy(string? entry)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                return;
            }

            // The trimmed entry is searched as a Name, so scheme, host and port together are
            // replaced wherever they appear.
            var value = entry.Trim();
            Add(value, "proxy", TokenKind.Name, numbered: true);

            // A host name in the entry, without brackets or port, shares the
            // entry's placeholder.
            var host = value;
            // A bracketed form yields the text inside the brackets, and a value with exactly one
            // colon yields the part before it. A value with no colon, or with several colons as in
            // a bare IPv6 address, is kept whole.
            var close = host.StartsWith('[') ? host.IndexOf(']', StringComparison.Ordinal) : -1;
            if (close > 0)
            {
                host = host[1..close];
            }
            else if (host.Count(static c => c == ':') == 1)
            {
                host = host[..host.IndexOf(':', StringComparison.Ordinal)];
            }

            // Only a dotted name that is not an address is added. It is given the entry's
            // placeholder first, so both forms read "[proxy n]" with the same n.
            if (Parse(host) is null && host.Contains('.', StringComparison.Ordinal))
            {
                var placeholder = _placeholderOf[value];
                _placeholderOf.TryAdd(host, placeholder);
                Add(host, "proxy", TokenKind.Name, numbered: true);
            }
        }

        private void Bypass(string? entry)
        {
            // "<local>" is kept.
            if (string.IsNullOrWhiteSpace(entry) || entry.Trim() == "<local>")
            {
                return;
            }

            DomainName(entry, "proxy bypass entry");
        }

        private void LoadServer(string? url, Uri defaultUrl)
        {
            if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var link)
                || string.Equals(link.Host, defaultUrl.Host, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The URL without query or fragment is an exact token; the host is registered
            // separately so it is also found elsewhere.
            Add(link.GetLeftPart(UriPartial.Path), "load test URL", TokenKind.Exact, numbered: true);
            Host(link.Host, "load test server");
        }

        private static TokenKind Kind(IPAddress address) =>
            address.AddressFamily == AddressFamily.InterNetworkV6 ? TokenKind.Ipv6 : TokenKind.Ipv4;

        private static IPAddress? Parse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text) || !IPAddress.TryParse(text.Trim(), out var address))
            {
                return null;
            }

            // An IPv4-mapped IPv6 address becomes IPv4, so both spellings register the same token.
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }

        /// <summary>
        /// Decides whether a configuration address could identify the network; own addresses and
        /// endpoint answers do not pass through here.
        /// </summary>
        private static bool IsIdentifying(IPAddress address)
        {
            // The public endpoints and resolvers the probes use identify nobody.
            if (IsCatalogEndpoint(address))
            {
                return false;
            }

            if (IPAddress.IsLoopback(address))
            {
                return false;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // For IPv6, link-local, multicast and the unspecified address are kept; every
                // other address, unique-local included, is removed.
                return !address.IsIPv6LinkLocal && !address.IsIPv6Multicast && !address.Equals(IPAddress.IPv6Any);
            }

            var bytes = address.GetAddressBytes();
            // Example: first byte 100 with second byte 70 is local, while 100 with second byte 200
            // is removed. First byte 172 is local only for second bytes 16 to 31, and any first
            // byte of 224 or more is local.
            var local = bytes[0] switch
            {
                >= 224 => true,
                0 or 10 or 127 => true,
                100 when bytes[1] is >= 64 and <= 127 => true,
                169 when bytes[1] == 254 => true,
                172 when bytes[1] is >= 16 and <= 31 => true,
                192 when bytes[1] == 168 => true,
                _ => false,
            };
            return !local;
        }

        /// <summary>
        /// Whether an address is one of the reference endpoints or control
        /// resolvers the probes use, over either family.
        /// </summary>
        private static bool IsCatalogEndpoint(IPAddress address) =>
            ProbeCatalog.ReferenceEndpoints.Concat(ProbeCatalog.ControlResolvers)
                .Any(endpoint => endpoint.IPv4.Equals(address) || endpoint.IPv6.Equals(address));

        /// <summary>
        /// Every evidence kind that records a path; used to collect source addresses, next hops and
        /// adapter identifiers.
        /// </summary>
        private static IEnumerable<ProbePath> ProbePaths(DiagnosticEvidence evidence) =>
            evidence.Reachability.Select(r => r.Path)
                .Concat(evidence.Dns.Select(d => d.Path))
                .Concat(evidence.Http.Select(h => h.Path))
                .Concat(evidence.Latency.Select(l => l.Path));
    }
}
