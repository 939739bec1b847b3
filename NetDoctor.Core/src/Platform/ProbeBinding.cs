/*
 * Pairs an interface index with a source address that a probe can optionally carry.
 */
using System.Net;

namespace NetDoctor.Core.Platform;

public sealed record ProbeBinding(int InterfaceIndex, IPAddress SourceAddress);
