/*
 * Holds fixed reference data for probes: public reference endpoints and control resolvers, DNS
 * test names with the addresses they are expected to resolve to, HTTP sanity checks with their
 * expected status and body start, and the speed-test URLs. Everything lives in static get-only
 * properties built once when the class is first used, so all callers share the same instances.
 * OperatorOf walks both endpoint lists to put an operator name to an address, and ApproximateBytes
 * gives a byte cost for each probe kind. Several list properties are built from single properties
 * declared above them, so declaration order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Net
{
    /// <summary>
    /// The well-known services NetDoctor may be asked about.
    /// </summary>
    public static class ProbeCatalog
    {
        /// <summary>Reference endpoints are probed on the port that matters, not port 80.</summary>
        public const int ReferencePort = 443;

        /// <summary>Name servers are probed on the DNS port.</summary>
        public const int DnsPort = 53;

        /// <summary>
        /// The operator download and upload act against by default: Cloudflare's
        /// speed endpoints.
        /// </summary>
        public const string DefaultLoadOperator = "Cloudflare";

        /// <summary>
        /// What a probe of this kind costs, in bytes.
        /// </summary>
        public static long ApproximateBytes(ProbeKind kind) => kind switch
        {
            ProbeKind.TcpConnect  => 160,
            ProbeKind.HttpsRequest   => 300,
            ProbeKind.HttpRequest => 250,
            ProbeKind.DnsQuery => 2000,
            ProbeKind.LoadDownload => 12000,
            _ => 0,
        };

        /// <summary>
        /// Which well-known operator an address belongs to, by either family.
        /// </summary>
        public static string? OperatorOf(IPAddress address)
        {
            // Reference endpoints are searched before control resolvers, and the first hit
            // returns. Both lists hold the same two operators, so a match always comes from the
            // first list.
            foreach (var endpoint in ReferenceEndpoints.Concat(ControlResolvers))
            {
                // IPAddress.Equals compares address family as well as bytes, so an IPv4 address
                // given in IPv4-mapped IPv6 form does not match the IPv4 entry.
                if (endpoint.IPv4.Equals(address) || endpoint.IPv6.Equals(address))
                {
                    return endpoint.Operator;
                }
            }
            // Any address outside both lists, such as a private address or an unlisted public one,
            // gives null rather than an error.
            return null;
        }

        /// <summary>
        /// The public reference endpoints, each with its IPv4 and IPv6 address.
        /// </summary>
        public static IReadOnlyList<PublicEndpoint> ReferenceEndpoints { get; } = new[]
        {
            new PublicEndpoint("Cloudflare", IPAddress.Parse("1.1.1.1"), IPAddress.Parse("2606:4700:4700::1111")),
            new PublicEndpoint("Quad9", IPAddress.Parse("9.9.9.9"), IPAddress.Parse("2620:fe::fe")),
        };

        /// <summary>
        /// The control resolvers in the order they are walked.
        /// </summary>
        public static IReadOnlyList<PublicEndpoint> ControlResolvers { get; } = new[]
        {
            new PublicEndpoint("Cloudflare", IPAddress.Parse("1.1.1.1"), IPAddress.Parse("2606:4700:4700::1111")),
            new PublicEndpoint("Quad9", IPAddress.Parse("9.9.9.9"), IPAddress.Parse("2620:fe::fe")),
        };

        /// <summary>
        /// NETDOCTOR_PUBLIC_ENDPOINTS, "&lt;ipv4&gt;,&lt;ipv6&gt;;&lt;ipv4&gt;,&lt;ipv6&gt;", gives one address pair per
        /// entry in order (Cloudflare, then Quad9) and replaces the addresses of both lists above,
        /// keeping their operators, so a stand-in network can take their place. Unset, they stay.
        /// </summary>
        static ProbeCatalog()
        {
            if (Environment.GetEnvironmentVariable("NETDOCTOR_PUBLIC_ENDPOINTS") is not { Length: > 0 } setting)
            {
                return;
            }

            string[][] pairs = setting.Split(';').Select(pair => pair.Split(',')).ToArray();
            PublicEndpoint Replaced(PublicEndpoint endpoint, int index) => endpoint with
            {
                IPv4 = IPAddress.Parse(pairs[index][0].Trim()), IPv6 = IPAddress.Parse(pairs[index][1].Trim())
            };
            ReferenceEndpoints = ReferenceEndpoints.Select(Replaced).ToArray();
            ControlResolvers = ControlResolvers.Select(Replaced).ToArray();
        }

        /// <summary>
        /// Each test name carries a host, an operator and two address arrays, the first of IPv4 and
        /// the second of IPv6 addresses.
        /// </summary>
        public static DnsTestName MicrosoftNcsi { get; } = new(
            "dns.msftncsi.com", "Microsoft", new[] { IPAddress.Parse("131.107.255.255") },
            new[] { IPAddress.Parse("fd3e:4f5a:5b81::1") });

        /// <summary>
        /// Lists two addresses per family, so both arrays hold more than one expected answer.
        /// </summary>
        public static DnsTestName Cloudflare { get; } = new(
            "one.one.one.one", "Cloudflare",
            new[] { IPAddress.Parse("1.1.1.1"), IPAddress.Parse("1.0.0.1") },
            new[] { IPAddress.Parse("2606:4700:4700::1111"), IPAddress.Parse("2606:4700:4700::1001") });

        /// <summary>
        /// Unlike the other test names, this one lists no addresses in either array.
        /// </summary>
        public static DnsTestName MicrosoftConnectTest { get; } = new(
            "www.msftconnecttest.com", "Microsoft", System.Array.Empty<IPAddress>(), System.Array.Empty<IPAddress>());

        /// <summary>
        /// Static auto-property initialisers run in textual order. This list must stay below the
        /// three names it holds, because moved above them it would capture null entries. The same
        /// applies to GeneralWebChecks.
        /// </summary>
        public static IReadOnlyList<DnsTestName> SystemTestNames { get; } = new[]
        {
            MicrosoftNcsi, Cloudflare, MicrosoftConnectTest,
        };

        // --- HTTP checks: sanity only, never a verdict ---
        public static WebCheck MicrosoftCaptive { get; } = new(
            new Uri("http://www.msftconnecttest.com/connecttest.txt"), "Microsoft",
            HttpCheckPurpose.CaptivePortal, 200, "Microsoft Connect Test");

        /// <summary>
        /// Has no body prefix to match, only the 204 status. It shares its host with
        /// CloudflareSecure and differs only in scheme and purpose.
        /// </summary>
        public static WebCheck CloudflareCaptive { get; } = new(
            new Uri("http://cp.cloudflare.com/generate_204"), "Cloudflare",
            HttpCheckPurpose.CaptivePortal, 204, null);

        /// <summary>
        /// Same path as CloudflareCaptive but over HTTPS, tagged SecureWeb rather than
        /// CaptivePortal.
        /// </summary>
        public static WebCheck CloudflareSecure { get; } = new(
            new Uri("https://cp.cloudflare.com/generate_204"), "Cloudflare",
            HttpCheckPurpose.SecureWeb, 204, null);

        /// <summary>
        /// A second SecureWeb check from another operator, so a failure at one operator can be
        /// told apart from failure at both.
        /// </summary>
        public static WebCheck GoogleSecure { get; } = new(
            new Uri("https://www.gstatic.com/generate_204"), "Google",
            HttpCheckPurpose.SecureWeb, 204, null);

        /// <summary>
        /// Uses the same path and expected body as MicrosoftCaptive on a host with an ipv6 label.
        /// It is tagged Ipv6Web and kept out of GeneralWebChecks.
        /// </summary>
        public static WebCheck MicrosoftIpv6 { get; } = new(
            new Uri("http://ipv6.msftconnecttest.com/connecttest.txt"), "Microsoft",
            HttpCheckPurpose.Ipv6Web, 200, "Microsoft Connect Test");

        /// <summary>
        /// The general web checks HTTP failures are judged together. The
        /// Microsoft IPv6 check is not among them.
        /// </summary>
        public static IReadOnlyList<WebCheck> GeneralWebChecks { get; } = new[]
        {
            MicrosoftCaptive, CloudflareCaptive, CloudflareSecure, GoogleSecure,
        };

        /// <summary>
        /// The default download and upload endpoints: Cloudflare's speed endpoints.
        /// </summary>
        public static Uri DefaultDownloadUrl { get; } = new("https://speed.cloudflare.com/__down");

        /// <summary>
        /// Pairs with DefaultDownloadUrl on the same host. DefaultLoadOperator names their operator
        /// as a separate string and is not derived from these URLs.
        /// </summary>
        public static Uri DefaultUploadUrl { get; } = new("https://speed.cloudflare.com/__up");
    }
}
