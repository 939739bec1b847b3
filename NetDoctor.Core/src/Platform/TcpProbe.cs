/*
 * Describes a TCP-connect check against an address and port, with timeout and optional binding.
 */
using System;
using System.Net;

namespace NetDoctor.Core.Platform;

public sealed record TcpProbe(IPEndPoint Target, TimeSpan Timeout)
{
    public ProbeBinding? Binding { get; init; }
}
