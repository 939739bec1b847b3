/*
 * Holds a reachability outcome, with round-trip milliseconds and error text both defaulting to
 * null.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

public sealed record ProbeReply(ReachabilityOutcome Outcome, double? RttMs = null, string? Error = null);
