/*
 * Defines the shared vocabulary that a diagnostic engine and its callers exchange. It holds
 * enumerations classifying adapters, addresses, routes, probes, DNS, web, proxy and load-test
 * results, progress stages, test status and finding severity, plus the Verdict record that sums up
 * a diagnosis. Everything here is plain data with no behaviour, so both sides agree only through
 * these member names and values. Verdict pairs a coarse outcome and problem area with a specific
 * kind and a confidence, then carries readable text and supporting lists.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NetDoctor.Contracts;

public static class NetDoctorContract
{
    /// <summary>
    /// Contract version number as a compile-time constant; because it is const, its value is copied
    /// into referencing assemblies, so a change only reaches callers once they are rebuilt.
    /// </summary>
    public const int Version = 1;
}

/// <summary>
/// Enum members take numeric values from declaration order starting at zero, so reordering or
/// inserting members changes the integer form of any stored or serialized value.
/// </summary>
public enum AdapterKind { Ethernet, Wireless, Cellular, Vpn, VirtualSwitch, TransitionTunnel, Bluetooth, Loopback, Other }
public enum AdapterStatus { Connected, Disconnected, NotConfiguredForIp, Disabled, Unknown }
public enum IpFamily { IPv4, IPv6 }
public enum AddressScope { Global, Private, SharedCarrierNat, UniqueLocal, LinkLocal, Loopback, Reserved, Other }
public enum AddressOrigin { Manual, Dhcp, RouterAdvertisement, SelfAssigned, TemporaryRandomized, WellKnown, Other, Unknown }
public enum AddressState { Preferred, Deprecated, Tentative, Duplicate, Invalid, Unknown }
public enum RouteOrigin { Manual, WellKnown, Dhcp, RouterAdvertisement, Other, Unknown }
public enum WirelessDetailsAvailability { Available, NotConnected, RestrictedByWindows, Unavailable, NotRequested }
public enum PathBinding { FollowsRouting, BoundToAdapter, SystemResolver }
public enum PathSelection { Automatic, UserSelected, NoConnectedAdapter }
public enum PathStatus { Available, NoDefaultRoute, NoUsableAddress, NotConfigured }
public enum TargetRole { Gateway, ConfiguredDnsServer, ControlResolver, ReferenceEndpoint, WebCheck, UserEndpoint, LoadServer }
public enum ProbeKind { IcmpEcho, TcpConnect, DnsQuery, HttpRequest, HttpsRequest, LoadDownload, LoadUpload }
public enum ProbeScope { LocalNetwork, ConfiguredDnsServer, PublicEndpoint, UserSpecified, ProxyInfrastructure, LoadTest }
public enum ProbeCondition { Always, WhenNeeded }
public enum ProbeMethod { IcmpEcho, TcpConnect }
public enum ReachabilityOutcome { Reached, Refused, NoReply, Unreachable, NoRoute, BlockedLocally, Error, NotAttempted }
public enum DnsResolverKind { System, ConfiguredServer, ControlResolver }
public enum DnsRecordType { A, AAAA }
public enum DnsOutcome { Answered, NoRecords, NameNotFound, ServerFailure, Refused, TimedOut, NetworkError, Error, NotAttempted }
public enum CertificateProblem { Untrusted, NameMismatch, NotTimeValid, Revoked, Missing, Other }
public enum DnsPolicySource { GroupPolicy, Local }
public enum HttpCheckPurpose { CaptivePortal, SecureWeb, Ipv6Web }
public enum HttpOutcome { Expected, UnexpectedResponse, Redirected, TlsFailure, NameResolutionFailed, ConnectionFailed, ProxyFailed, TimedOut, Error }
public enum ProxyResolutionOutcome { Direct, Proxy, AutoDetectFoundNothing, ScriptDownloadFailed, ScriptFailed, Error, ScriptSignInWithheld, ScriptSignInRefused }
public enum LoadDirection { Download, Upload, Both }
public enum LoadStopReason { DurationLimit, ByteLimit, Completed, Cancelled, Failed }
public enum SamplingPhase { Idle, LoadedDownload, LoadedUpload }
public enum DiagnosticProgressKind { StageStarted, StageCompleted, Sample, LoadTransfer }
public enum DiagnosticStage { Adapters, Path, Addressing, Gateway, Dns, ControlDns, InternetConnectivity, Proxy, Web, CaptivePortal, Wireless, IdleLatency, Stability, AdapterComparison, UserEndpoint, LoadedLatency, Analysis }
public enum DiagnosticCompletion { Completed, Cancelled, TimedOut, NotStarted, AdapterChanged }
public enum ConnectionChangeKind { AdapterDisconnected, AdapterConnected, AddressChanged, DefaultRouteChanged }

public enum NeighborState { Reachable, Stale, Probing, Incomplete, Unreachable, Permanent, Absent, Unknown }
public enum ControlDnsMode { WhenNeeded, Always, Never }
public enum ProxyMode { System, Direct }
public enum DiagnosticScenario { General, Gaming }

public enum TestStatus { Passed, Warning, Failed, Inconclusive, Skipped, Unsupported, NotPermitted, Interrupted }
/// <summary>
/// FindingSeverity and Confidence are declared weakest first, so their default values are Info and
/// Low, and numeric comparison ranks them by ascending strength.
/// </summary>
public enum FindingSeverity { Info, Notice, Warning, Problem }
public enum EvidenceBasis { Measured, Inferred }
public enum Confidence { Low, Medium, High }
public enum VerdictOutcome { Healthy, Degraded, Failing, Inconclusive }
/// <summary>
/// None comes first, so a default ProblemArea value means no area is implicated.
/// </summary>
public enum ProblemArea { None, ThisDevice, LocalNetwork, Upstream, Dns, Vpn, Proxy, CaptivePortal, RemoteDestination, Unknown }

public enum VerdictKind
{
    /// <summary>
    /// NoProblemFound is zero, so default(VerdictKind) reads as no problem; the kinds name specific
    /// causes, while Outcome and Area give the coarse grouping.
    /// </summary>
    NoProblemFound,
    NoNetworkAdapter,
    NotConnected,
    NoValidAddress,
    AddressConflict,
    NoDefaultGateway,
    GatewayUnreachable,
    InternetUnreachable,
    DnsFailure,
    DnsDegraded,
    VpnDnsFailure,
    VpnConnectivityFailure,
    RouteSelectionProblem,
    CaptivePortal,
    ProxyFailure,
    SecureWebFailure,
    PartialConnectivity,
    Ipv6Degraded,
    LocalWirelessInstability,
    LocalNetworkInstability,
    QueueingUnderLoad,
    UpstreamInstability,
    VpnPathInstability,
    UnlocatedInstability,
    DestinationSpecific,
    Inconclusive,
    Incomplete
}

/// <summary>
/// Immutable record with value equality; required members must be set in the object initializer,
/// and the three lists default to empty collections so readers get no null unless a caller assigns
/// one.
/// </summary>
public sealed record Verdict
{
    public required VerdictOutcome Outcome { get; init; }
    public required VerdictKind Kind { get; init; }
    public required ProblemArea Area { get; init; }
    public required Confidence Confidence { get; init; }
    public required string Headline { get; init; }
    public required string Explanation { get; init; }
    public IReadOnlyList<string> SupportingFindings { get; init; } = [];
    public IReadOnlyList<string> AlternativeExplanations { get; init; } = [];
    public IReadOnlyList<string> NextSteps { get; init; } = [];
}
