/*
 * Describes a lookup of one name and record type; the server and binding are init-only and stay
 * null unless set.
 */
using System;
using System.Net;
using NetDoctor.Contracts;

namespace NetDoctor.Core.Platform;

public sealed record DnsProbe(string Name, DnsRecordType Type, TimeSpan Timeout)
{
    public IPAddress? Server { get; init; }

    public ProbeBinding? Binding { get; init; }
}
