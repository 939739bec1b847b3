/*
 * Bundles every setting one probe needs into a single positional record, so a changed target is
 * made with a with-expression copy.
 */
using System.Net;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Core.Stages;

internal sealed record SampleTarget(
    TargetRole Role,
    string Label,
    IPAddress Address,
    ProbeMethod Method,
    int? Port,
    ProbeBinding Binding,
    bool Alternate,
    NetworkAdapter Adapter,
    PublicEndpoint Endpoint);
