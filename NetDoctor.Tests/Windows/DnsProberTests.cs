/*
 * Checks DnsProber against a DNS server that each test starts on a loopback address of its own
 * (port 53, which DnsProber always uses, so binding it needs root or a lowered
 * net.ipv4.ip_unprivileged_port_start). The server's answer decides the reply; a datagram that is
 * not an answer to this question is ignored; silence is TimedOut while the caller's own
 * cancellation propagates; no server at all is a NetworkError. A probe with a binding goes through
 * SocketBinding's Windows-only socket option and is not tested here.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Windows;

namespace NetDoctor.Tests.Windows;

public sealed class DnsProberTests
{
    private static readonly IPAddress Server = IPAddress.Parse("127.0.53.53");
    private static readonly IPAddress Answer = IPAddress.Parse("192.0.2.7");

    private static DnsProbe Probe(int timeoutMs = 2000) =>
        new("www.example.com", DnsRecordType.A, TimeSpan.FromMilliseconds(timeoutMs)) { Server = Server };

    [Theory]
    [InlineData(0, DnsOutcome.Answered, "192.0.2.7")]
    public async Task TheServersAnswerDecidesTheReply(int responseCode, DnsOutcome outcome, string? answer)
    {
        using var server = new DnsServer(query => [Reply(query, responseCode)]);

        var reply = await DnsProber.QueryAsync(Probe(), CancellationToken.None);

        Assert.Equal(outcome, reply!.Outcome);
        Assert.Equal(answer, reply.Answers.SingleOrDefault()?.ToString());
        Assert.NotNull(reply.ElapsedMs);
    }

    [Fact]
    public async Task ADatagramThatIsNoAnswerIsIgnored()
    {
        using var server = new DnsServer(query => [Reply(query, 0, (ushort)(BinaryPrimitives.ReadUInt16BigEndian(query) ^ 1)), Reply(query, 0)]);

        var reply = await DnsProber.QueryAsync(Probe(), CancellationToken.None);

        Assert.Equal(DnsOutcome.Answered, reply!.Outcome);
        Assert.Equal(Answer, Assert.Single(reply.Answers));
    }

    [Fact]
    public async Task SilenceIsTimedOutButTheCallersCancellationPropagates()
    {
        using var server = new DnsServer(_ => []);

        var reply = await DnsProber.QueryAsync(Probe(300), CancellationToken.None);

        Assert.Equal(DnsOutcome.TimedOut, reply!.Outcome);
        Assert.Null(reply.ElapsedMs);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DnsProber.QueryAsync(Probe(10_000), cancel.Token));
    }

    [Fact]
    public async Task NoServerIsANetworkError()
    {
        var reply = await DnsProber.QueryAsync(Probe(), CancellationToken.None);

        Assert.Equal(DnsOutcome.NetworkError, reply!.Outcome);
        Assert.NotNull(reply.Error);
    }

    [Fact]
    public async Task WithoutAServerTheSystemResolverAnswers()
    {
        var reply = await DnsProber.QueryAsync(new DnsProbe("localhost", DnsRecordType.A, TimeSpan.FromSeconds(5)), CancellationToken.None);

        Assert.Equal(DnsOutcome.Answered, reply!.Outcome);
        Assert.Contains(IPAddress.Loopback, reply.Answers);
    }

    /// <summary>The answer to <paramref name="query"/>: its question, and one A record when the code is 0.</summary>
    private static byte[] Reply(byte[] query, int responseCode, ushort? id = null)
    {
        byte[] record = responseCode == 0 ? [0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. Answer.GetAddressBytes()] : [];
        byte[] reply = [.. query, .. record];
        BinaryPrimitives.WriteUInt16BigEndian(reply, id ?? BinaryPrimitives.ReadUInt16BigEndian(query));
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)(0x8180 | responseCode));
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(6), (ushort)(record.Length > 0 ? 1 : 0));
        return reply;
    }

    /// <summary>Answers each query on <see cref="Server"/>:53 with the datagrams <c>answer</c> makes, in order.</summary>
    private sealed class DnsServer : IDisposable
    {
        private readonly UdpClient _socket = new(new IPEndPoint(Server, 53));

        public DnsServer(Func<byte[], byte[][]> answer) => _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var query = await _socket.ReceiveAsync();
                    foreach (var datagram in answer(query.Buffer))
                    {
                        await _socket.SendAsync(datagram, query.RemoteEndPoint);
                    }
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
            }
        });

        public void Dispose() => _socket.Dispose();
    }
}
