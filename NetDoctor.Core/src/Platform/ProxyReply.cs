/*
 * Holds a proxy-resolution outcome, a read-only list of proxy strings, and optional error text.
 */
using System.Collections.Generic;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

public sealed record ProxyReply(ProxyResolutionOutcome Outcome, IReadOnlyList<string> Proxies, string? Error = null);
