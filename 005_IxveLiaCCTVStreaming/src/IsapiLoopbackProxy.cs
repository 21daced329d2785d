/*
 * Runs a small HTTP server on an ephemeral loopback port that turns registered jobs into response
 * bodies for a local player. OpenLive and OpenPlayback store a job under a fresh GUID and return a
 * URL naming it. The accept loop hands each connection to HandleAsync, which reads the request
 * line, looks the ID up and streams the job's output until it finishes or the connection drops. A
 * single cancellation source shared with every request lets Dispose end both the loop and any
 * download in progress.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Threading;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Streaming;

/// <summary>Serves registered jobs to a local HTTP client under one-off job IDs.</summary>
public sealed class IsapiLoopbackProxy : IDisposable
{
    private sealed record Job(
        NvrDevice Device,
        string Password,
        Func<Stream, CancellationToken, Task> WriteAsync);

    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<string, Job> _jobs = new();
    private readonly INvrClientFactory _factory;
    private CancellationTokenSource _cts = new();

    public int Port { get; }

    public IsapiLoopbackProxy(INvrClientFactory factory)
    {
        _factory = factory;
        // Port 0 lets the OS pick a free port, and the real number is known only after Start.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public Uri OpenLive(
        NvrDevice device,
        CameraChannel camera,
        StreamProfile profile,
        string password)
    {
        var id = Guid.NewGuid().ToString("N");
        _jobs[id] = new Job(device, password, async (stream, ct) =>
        {
            // The live job only throws. HandleAsync has already sent the 200 header by then and
            // swallows the exception, so the client gets an empty body.
            throw new NotSupportedException(
                "Wideo HTTP jest wyłączone. Podgląd idzie przez ILiveViewService (RTSP lub przyszły TCP 8000).");
        });
        return new Uri($"http://127.0.0.1:{Port}/{id}");
    }

    public Uri OpenPlayback(NvrDevice device, string playbackUri, string password)
    {
        var id = Guid.NewGuid().ToString("N");
        _jobs[id] = new Job(device, password, async (stream, ct) =>
        {
            // Each request opens its own client and disposes it when the download finishes or
            // fails.
            await using var client = _factory.Create(device, password);
            await client.DownloadAsync(playbackUri, stream, null, ct);
        });
        return new Uri($"http://127.0.0.1:{Port}/{id}");
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // This is raised when Dispose cancels the token; other accept failures move on to
                // the next attempt.
                break;
            }
            catch
            {
                continue;
            }

            _ = Task.Run(() => HandleAsync(tcp));
        }
    }

    private async Task HandleAsync(TcpClient tcp)
    {
        using (tcp)
        {
            var net = tcp.GetStream();
            try
            {
                var header = await ReadHttpHeadersAsync(net);
                // For "GET /3f2a HTTP/1.1" the second token is "/3f2a" and the trimmed path is
                // "3f2a". The method is not checked.
                var first = header.Split("\r\n")[0].Split(' ');
                if (first.Length < 2)
                {
                    return;
                }

                var path = first[1].Trim('/');
                if (!_jobs.TryGetValue(path, out var job))
                {
                    var nf = System.Text.Encoding.ASCII.GetBytes(
                        "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    await net.WriteAsync(nf);
                    return;
                }

                // No Content-Length is sent, so the body ends when the connection closes.
                var ok = System.Text.Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\n" +
                    "Content-Type: application/octet-stream\r\n" +
                    "Cache-Control: no-cache\r\n" +
                    "Connection: close\r\n\r\n");
                await net.WriteAsync(ok);

                // The source is linked to the proxy token so that Dispose cancels a download in
                // progress.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                try
                {
                    await job.WriteAsync(net, linked.Token);
                }
                catch (Exception)
                {
                    // the client usually disconnected mid-stream; nothing to report.
                }
            }
            finally
            {
                await net.DisposeAsync();
            }
        }
    }

    private static async Task<string> ReadHttpHeadersAsync(NetworkStream net)
    {
        using var ms = new MemoryStream();
        // Reading one byte at a time stops exactly at the blank line and consumes no body bytes.
        // The 16 KB cap bounds headers that never end.
        var one = new byte[1];
        while (ms.Length < 16_384)
        {
            var n = await net.ReadAsync(one);
            if (n == 0)
            {
                break;
            }

            ms.WriteByte(one[0]);
            // GetBuffer avoids a copy, but its array can be longer than the data, so only len is
            // used to index it.
            var buf = ms.GetBuffer();
            var len = (int)ms.Length;
            if (len >= 4 &&
                buf[len - 4] == '\r' && buf[len - 3] == '\n' &&
                buf[len - 2] == '\r' && buf[len - 1] == '\n')
            {
                break;
            }
        }

        return System.Text.Encoding.ASCII.GetString(ms.ToArray());
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        _cts.Dispose();
    }
}
