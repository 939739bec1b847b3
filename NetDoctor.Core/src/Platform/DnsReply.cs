/*
 * Holds a lookup outcome, the returned addresses, elapsed milliseconds (null when absent) and
 * optional error text.
 */
using System.Collections.Generic;
using System.Net;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

public sealed record DnsReply(DnsOutcome Outcome, IReadOnlyList<IPAddress> Answers, double? ElapsedMs, string? Error = null);
