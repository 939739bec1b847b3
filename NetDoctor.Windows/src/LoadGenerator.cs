/*
 * Measures HTTP throughput by running one to eight parallel GET or POST streams against one URL
 * and counting their bytes through a shared Budget. TransferAsync first resolves a proxy, then
 * builds one handler bound to the probe's adapter, address family and optional tunnel check. It
 * starts the streams with a linked token that also fires at MaxDuration. Each stream reserves
 * bytes from the Budget before every read or write, so the total never passes MaxBytes. When all
 * streams have ended, the stop reason comes from caller cancellation, the byte ceiling, the
 * deadline and the streams' error strings, checked in that order.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;

namespace NetDoctor.Windows;

/// <summary>
/// A bandwidth measurement. It counts transferred bytes, never more than an agreed ceiling,
/// and always says how many were counted and how long that took.
/// </summary>
internal static class LoadGenerator
{
    private const int ChunkBytes = 64 * 1024;
    private const int ReceiveBufferBytes = 256 * 1024;

    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    public static async Task<LoadReply?> TransferAsync(
        LoadProbe probe, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var budget = new Budget(probe.MaxBytes, progress);

        // The linked source carries both the caller's token and the deadline. After the streams
        // end, checking each source on its own tells a caller cancellation apart from a timeout.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(probe.MaxDuration);

        // The proxy lookup gets the caller's token and MaxDuration, not the deadline source. If it
        // yields nothing, the reply reports zero bytes over the full MaxDuration.
        var route = await HttpProber.ChooseProxyAsync(
            url => ProxyReader.Choose(url, probe.AutomaticProxy), probe.Url, probe.MaxDuration, cancellationToken)
            .ConfigureAwait(false);
        if (route is null)
        {
            return new LoadReply(0, Math.Round(probe.MaxDuration.TotalMilliseconds, 0),
                LoadStopReason.Failed, "the proxy settings could not be evaluated in time");
        }
        var gate = new ProxyCredentialGate(route.Trust, route.Credential);

        var tunnel = probe.TunnelInterfaces is { } interfaces ? new TunnelCheck(interfaces, null) : null;

        using var handler = HttpProber.CreateHandler(
            route.Proxy, gate, probe.Binding, probe.Family, tunnel,
            TimeSpan.FromSeconds(10), ReceiveBufferBytes);
        // The socket lifetime limit lets DNS changes be picked up; during a measurement it
        // would also repeatedly close the sockets whose throughput is being measured.
        handler.PooledConnectionLifetime = Timeout.InfiniteTimeSpan;
        // Matching the connection limit to the stream count lets each stream get its own
        // connection instead of queueing behind another.
        handler.MaxConnectionsPerServer = Math.Clamp(probe.Streams, 1, 8);
        // The handler is disposed by its own using declaration. The client was declared later, so
        // it is disposed first.
        using var client = new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };

        var start = Stopwatch.GetTimestamp();
        var streams = Math.Clamp(probe.Streams, 1, 8);
        // Each download asks for an equal slice of MaxBytes: 10 000 000 bytes over 3 streams gives
        // 3 333 333 each. Uploads ignore the slice and draw on the shared Budget until it is
        // spent.
        var share = Math.Max(1, probe.MaxBytes / streams);
        // Each stream returns null when it ended normally or by the linked token, and an error
        // message otherwise.
        var errors = await Task.WhenAll(Enumerable.Range(0, streams).Select(
            _ => probe.Direction == LoadDirection.Upload
                ? UploadAsync(client, probe.Url, budget, limit.Token)
                : DownloadAsync(client, probe.Url, share, budget, limit.Token))).ConfigureAwait(false);
        // The count is read before Flush, so the final progress report and the reply carry the
        // same number.
        var elapsed = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        var bytes = budget.Used;
        budget.Flush();

        // The order sets precedence: a caller cancellation wins even if the ceiling was reached.
        // The run counts as Failed only when every stream returned an error, so one failed stream
        // out of three still gives Completed with no detail.
        var reason = cancellationToken.IsCancellationRequested ? LoadStopReason.Cancelled
            : budget.Exhausted ? LoadStopReason.ByteLimit
            : limit.IsCancellationRequested ? LoadStopReason.DurationLimit
            : errors.All(e => e is not null) ? LoadStopReason.Failed
            : LoadStopReason.Completed;
        // The result is reported as withheld, instead of with the streams' own errors, only when
        // no byte moved and the tunnel check withheld every attempt.
        if (bytes == 0 && tunnel?.AllWithheld == true && reason != LoadStopReason.Cancelled)
        {
            // Not the server's fault and not the link's: without a binding Windows would have
            // routed the transfer outside the VPN, which would have measured the wrong link.
            return new LoadReply(0, Math.Round(elapsed, 0), LoadStopReason.Failed,
                "not sent: Windows would route it outside the VPN") { Withheld = true };
        }
        var detail = reason is LoadStopReason.Failed
            ? errors.FirstOrDefault(e => e is not null)
            : null;
        return new LoadReply(bytes, Math.Round(elapsed, 0), reason, detail);
    }

    /// <summary>Counts transferred bytes, up to a ceiling shared by all streams.</summary>
    private sealed class Budget
    {
        /// <summary>
        /// One lock guards _used and _lastReport, because all streams reserve and release at the
        /// same time.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly long _limit;
        private readonly IProgress<long>? _progress;
        private long _used;
        private long _lastReport;

        public Budget(long limit, IProgress<long>? progress)
        {
            _limit = limit;
            _progress = progress;
            // Starting the report clock at construction delays the first progress report until 250
            // ms have passed.
            _lastReport = Stopwatch.GetTimestamp();
        }

        public long Used { get { lock (_gate) { return _used; } } }

        public bool Exhausted { get { lock (_gate) { return _used >= _limit; } } }

        /// <returns>How many of the wanted bytes may be read or written.</returns>
        public int Reserve(int wanted)
        {
            long report = -1;
            int granted;
            lock (_gate)
            {
                // Grants what is left of the ceiling, never less than zero. With a 100 000 byte
                // limit, 80 000 used and 65 536 wanted, 20 000 is granted, and every later call
                // gets 0.
                granted = (int)Math.Min(wanted, Math.Max(0, _limit - _used));
                _used += granted;
                if (Stopwatch.GetElapsedTime(_lastReport) >= ProgressInterval)
                {
                    _lastReport = Stopwatch.GetTimestamp();
                    report = _used;
                }
            }
            // Progress is reported outside the lock, so a slow progress handler cannot hold up the
            // other streams. At most one report goes out per 250 ms.
            if (report >= 0)
            {
                _progress?.Report(report);
            }
            return granted;
        }

        /// <summary>Gives back a reservation that was granted but not used.</summary>
        public void Release(int unused)
        {
            if (unused <= 0)
            {
                return;
            }
            // Lowering _used lets later reservations from any stream take back bytes that one
            // stream reserved but did not move.
            lock (_gate) { _used -= unused; }
        }

        /// <summary>
        /// Reports the final count whatever the time since the last report.
        /// </summary>
        public void Flush() => _progress?.Report(Used);
    }

    /// <summary>
    /// Sends from a reusable buffer to a server that accepts anything.
    /// </summary>
    private sealed class FillerContent : HttpContent
    {
        private readonly Budget _budget;

        public FillerContent(Budget budget) => _budget = budget;

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            // The chunk is never filled, so the body is all zero bytes; only its length matters.
            var chunk = new byte[ChunkBytes];
            while (true)
            {
                // Each write is capped by the Budget. A zero grant ends the body normally, which
                // lets the request finish and the server answer.
                var allowance = _budget.Reserve(chunk.Length);
                if (allowance == 0)
                {
                    // Stop sending without an error once the ceiling is reached.
                    return;
                }
                try
                {
                    await stream.WriteAsync(chunk.AsMemory(0, allowance), cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // A failed write gives back its whole reservation before the error propagates,
                    // so the failed chunk is not counted.
                    _budget.Release(allowance);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reporting no length means no Content-Length header is sent, because the body's size
        /// depends on how much of the shared Budget this stream wins.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }

    private static async Task<string?> DownloadAsync(
        HttpClient client, Uri url, long share, Budget budget, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.Add(HttpProber.UserAgent);
            // Asks for bytes 0 through share-1. A server that ignores the range and sends more is
            // still stopped by the Budget.
            request.Headers.Range = new RangeHeaderValue(0, share - 1);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return $"the server returned status {(int)response.StatusCode}";
            }
            var download = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var buffer = new byte[ChunkBytes];
            await using var downloadScope = download.ConfigureAwait(false);
            while (true)
            {
                // Reserve before reading, so that no read can take the count past the ceiling.
                var allowance = budget.Reserve(buffer.Length);
                if (allowance == 0)
                {
                    return null;
                }
                int read = 0;
                try
                {
                    read = await download.ReadAsync(buffer.AsMemory(0, allowance), cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Gives back the unused part even when ReadAsync throws, while read is still
                    // 0. A 65 536 byte grant that reads 1 400 returns 64 136.
                    budget.Release(allowance - read);
                }
                if (read == 0)
                {
                    // A zero-byte read is the end of the body, which is a normal finish for this
                    // stream.
                    return null;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stopping because of the deadline or the caller is not an error; TransferAsync works
            // out which one it was.
            return null;
        }
        catch (OperationCanceledException)
        {
            // A timeout inside the handler fired, not the measurement's own deadline.
            return "the connection timed out";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException or InvalidOperationException)
        {
            // Request errors are reported by their HttpRequestError name, and the other listed
            // exceptions share one message.
            return ex is HttpRequestException request ? request.HttpRequestError.ToString() : "the connection was interrupted";
        }
    }

    private static async Task<string?> UploadAsync(
        HttpClient client, Uri url, Budget budget, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FillerContent(budget) };
            request.Headers.UserAgent.Add(HttpProber.UserAgent);
            // Headers arriving is the most a server that merely discards bytes can promise.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // The response arrives only after the filler body has ended, so a success status here
            // means the server accepted the whole upload.
            return response.IsSuccessStatusCode ? null : $"the server returned status {(int)response.StatusCode}";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (OperationCanceledException)
        {
            return "the connection timed out";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException or InvalidOperationException)
        {
            return ex is HttpRequestException request ? request.HttpRequestError.ToString() : "the connection was interrupted";
        }
    }
}
