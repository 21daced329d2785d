using System.Net.Sockets;
namespace IxveLia.HikProtocol;

/// <summary>TCP client for the non-TLS SDK management service.</summary>
public sealed class HikConnection : IAsyncDisposable
{
    private TcpClient? _tcp;
    public bool IsConnected => _tcp?.Connected == true;
    /// <summary>Connects to the management service.</summary>
    /// <param name="host">DNS name or IP address of the NVR.</param>
    /// <param name="port">TCP management port.</param>
    /// <param name="timeout">Connect timeout in addition to <paramref name="ct"/>.</param>
    public async Task ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct = default)
    {
        // Reconnecting drops any previous socket first.
        _tcp?.Dispose();
        _tcp = new TcpClient();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The connect is cancelled by whichever comes first, the timeout or the caller's token.
        linked.CancelAfter(timeout);
        await _tcp.ConnectAsync(host, port, linked.Token);
        // Nagle is turned off so small command frames are sent without delay.
        _tcp.NoDelay = true;
    }
    public NetworkStream GetStream()
    {
        if (_tcp is not { Connected: true }) throw new InvalidOperationException("Brak połączenia TCP.");
        return _tcp.GetStream();
    }
    public ValueTask DisposeAsync()
    {
        _tcp?.Dispose();
        _tcp = null;
        return ValueTask.CompletedTask;
    }
}
