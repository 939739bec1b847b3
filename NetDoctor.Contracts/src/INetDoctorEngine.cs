/*
 * Declares the engine interface callers use to list adapters, preview the probes a request plans,
 * and run a diagnosis with optional progress reporting and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NetDoctor.Contracts;

public interface INetDoctorEngine
{
    Task<NetworkInventory> GetInventoryAsync(CancellationToken cancellationToken = default);
    Task<ProbeDisclosure> DescribeProbesAsync(DiagnosticRequest request, CancellationToken cancellationToken = default);
    Task<DiagnosticReport> DiagnoseAsync(DiagnosticRequest request, IProgress<DiagnosticProgress>? progress = null, CancellationToken cancellationToken = default);
}
