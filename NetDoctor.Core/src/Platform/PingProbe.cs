/*
 * Describes a ping check: target address, timeout, and an optional binding set only by
 * initializer.
 */
using System;
using System.Net;

namespace NetDoctor.Core.Platform;

public sealed record PingProbe(IPAddress Target, TimeSpan Timeout)
{
    public ProbeBinding? Binding { get; init; }
}
