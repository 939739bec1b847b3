/*
 * Checks HttpProber's direct requests against a web server that each test starts on 127.0.0.1: a
 * TcpListener that reads one request and writes a raw reply, or nothing. What the server said
 * comes back as it was (status, body prefix, an unfollowed redirect), and a refused connection, a
 * silent server and a reply that is not HTTP are sorted into their HttpFailure values. A request
 * through the system proxy settings or with tunnel interfaces asks WinHTTP or the IP helper API
 * first and is not tested here.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using NetDoctor.Contracts;
using NetDoctor.Core.Platform;
using NetDoctor.Windows;

namespace NetDoctor.Tests.Windows;

public sealed class HttpProberTests
{
    private static HttpProbe Probe(Uri url, int timeoutMs = 5000) =>
        new(url, ProxyMode.Direct, TimeSpan.FromMilliseconds(timeoutMs)) { MaxBodyBytes = 9 };

    [Fact]
    public async Task AnAnswerComesBackWithItsStatusBodyPrefixAndDate()
    {
        using var server = new WebServer(
            "HTTP/1.1 302 Found\r\nDate: Tue, 03 Jun 2025 10:00:00 GMT\r\nLocation: http://127.0.0.1:9/login\r\nContent-Length: 22\r\n\r\nMicrosoft Connect Test");

        var reply = await HttpProber.SendAsync(Probe(server.Url), CancellationToken.None);

        Assert.Equal(HttpFailure.None, reply!.Failure);
        Assert.Equal(302, reply.StatusCode);
        Assert.Equal("http://127.0.0.1:9/login", reply.Location);
        Assert.Equal("Microsoft", reply.BodyPrefix);
        Assert.Equal(new DateTimeOffset(2025, 6, 3, 10, 0, 0, TimeSpan.Zero), reply.ServerDate);
        Assert.NotNull(reply.ElapsedMs);
        Assert.Null(reply.ProxyUsed);
        Assert.Contains("User-Agent: NetDoctor/", server.Request);
    }

    [Theory]
    [InlineData("refused", HttpFailure.Connection)]
    [InlineData("silent", HttpFailure.Timeout)]
    [InlineData("not http", HttpFailure.Other)]
    public async Task FailuresAreSorted(string kind, HttpFailure failure)
    {
        using var server = new WebServer(kind == "not http" ? "SSH-2.0-OpenSSH_9.6\r\n" : null);
        if (kind == "refused")
        {
            server.Dispose();
        }

        var reply = await HttpProber.SendAsync(Probe(server.Url, kind == "silent" ? 500 : 10_000), CancellationToken.None);

        Assert.Equal(failure, reply!.Failure);
        Assert.Null(reply.StatusCode);
        // A timeout has no elapsed time to report; the others say what went wrong.
        Assert.Equal(kind == "silent", reply.ElapsedMs is null);
        Assert.Equal(kind == "silent", reply.Error is null);
    }

    /// <summary>Accepts one connection, reads its request and writes the reply, or nothing when it is null.</summary>
    private sealed class WebServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private TcpClient? _client;

        public WebServer(string? reply)
        {
            _listener.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/connecttest.txt");
            _ = ServeAsync(reply);
        }

        public Uri Url { get; }

        public string Request { get; private set; } = "";

        private async Task ServeAsync(string? reply)
        {
            try
            {
                _client = await _listener.AcceptTcpClientAsync();
                var stream = _client.GetStream();
                var buffer = new byte[4096];
                while (!Request.Contains("\r\n\r\n"))
                {
                    var read = await stream.ReadAsync(buffer);
                    if (read == 0)
                    {
                        return;
                    }
                    Request += Encoding.ASCII.GetString(buffer, 0, read);
                }
                if (reply is not null)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
                    _client.Client.Shutdown(SocketShutdown.Send);
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or IOException)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _client?.Dispose();
        }
    }
}
