/*
 * Runs one DNS lookup and turns the result into a DnsReply. Without a server, the name goes to the
 * Windows resolver and its socket error is mapped to an outcome. With a server, one UDP query built
 * by DnsMessage goes to port 53, from a socket bound through SocketBinding, and the first datagram
 * that answers this question decides; others are ignored until the timeout. The caller's own
 * cancellation propagates, while the probe's timeout becomes TimedOut.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using NetDoctor.Contracts;
using NetDoctor.Core.Net;
using NetDoctor.Core.Platform;

namespace NetDoctor.Windows;

internal static class DnsProber
{
    private const int DnsPort = 53;
    private const int ReceiveBufferBytes = 4096;

    public static async Task<DnsReply?> QueryAsync(DnsProbe probe, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return probe.Server is { } server
            ? await QueryServerAsync(probe, server, cancellationToken).ConfigureAwait(false)
            : await QuerySystemAsync(probe, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<DnsReply> QuerySystemAsync(DnsProbe probe, CancellationToken cancellationToken)
    {
        var family = probe.Type == DnsRecordType.A ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
        var started = Stopwatch.GetTimestamp();
        // The resolver may not stop at once when the wait gives up, so the lookup is observed.
        var lookup = Dns.GetHostAddressesAsync(probe.Name, family, cancellationToken);
        Background.Observe(lookup);
        try
        {
            var addresses = await lookup.WaitAsync(probe.Timeout, cancellationToken).ConfigureAwait(false);
            var answers = addresses.Where(a => a.AddressFamily == family).ToList();
            return new DnsReply(answers.Count > 0 ? DnsOutcome.Answered : DnsOutcome.NoRecords, answers, Elapsed(started));
        }
        catch (TimeoutException)
        {
            return new DnsReply(DnsOutcome.TimedOut, [], null);
        }
        catch (SocketException failure)
        {
            var outcome = failure.SocketErrorCode switch
            {
                SocketError.HostNotFound => DnsOutcome.NameNotFound,
                SocketError.NoData => DnsOutcome.NoRecords,
                SocketError.TryAgain => DnsOutcome.ServerFailure,
                _ => DnsOutcome.Error,
            };
            return new DnsReply(outcome, [], Elapsed(started), outcome == DnsOutcome.Error ? failure.SocketErrorCode.ToString() : null);
        }
    }

    private static async Task<DnsReply> QueryServerAsync(DnsProbe probe, IPAddress server, CancellationToken cancellationToken)
    {
        var target = new IPEndPoint(server.IsIPv4MappedToIPv6 ? server.MapToIPv4() : server, DnsPort);
        // A random id keeps an unrelated or forged datagram from passing as the answer.
        var id = (ushort)RandomNumberGenerator.GetInt32(ushort.MaxValue + 1);
        var query = DnsMessage.BuildQuery(id, probe.Name, probe.Type);

        using var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            SocketBinding.Apply(socket, probe.Binding, probe.Binding?.SourceAddress);
        }
        catch (SocketException failure)
        {
            return new DnsReply(DnsOutcome.NetworkError, [], null,
                $"the query could not be bound to the selected adapter ({failure.SocketErrorCode})");
        }

        timeout.CancelAfter(probe.Timeout);
        var started = Stopwatch.GetTimestamp();
        try
        {
            await socket.ConnectAsync(target, timeout.Token).ConfigureAwait(false);
            await socket.SendAsync(query, SocketFlags.None, timeout.Token).ConfigureAwait(false);
            var buffer = new byte[ReceiveBufferBytes];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token).ConfigureAwait(false);
                if (DnsMessage.TryParseResponse(buffer.AsSpan(0, received), id, probe.Name, probe.Type) is { } response)
                {
                    return new DnsReply(response.Outcome, response.Answers, Elapsed(started));
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new DnsReply(DnsOutcome.TimedOut, [], null);
        }
        catch (SocketException failure)
        {
            // For example an ICMP port unreachable, which Windows reports as a reset connection.
            return new DnsReply(DnsOutcome.NetworkError, [], Elapsed(started), failure.SocketErrorCode.ToString());
        }
    }

    /// <summary>Milliseconds since <paramref name="started"/>, rounded to three decimals.</summary>
    private static double Elapsed(long started) => Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds, 3);
}
