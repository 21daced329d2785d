namespace IxveLia.HikProtocol;

/// <summary>
/// Owns a live stream and releases NvrClient's concurrency slot after it closes.
/// </summary>
public sealed class HikLiveView : IAsyncDisposable
{
    private readonly HikLiveStream _stream;
    private Action? _release;

    internal HikLiveView(HikLiveStream stream, Action release)
    {
        _stream = stream;
        _release = release;
    }

    /// <summary>Reads parsed Hikvision media frames.</summary>
    public IAsyncEnumerable<HikMediaUnit> ReadMediaAsync(
        HikStreamingOptions? options = null,
        CancellationToken ct = default) =>
        _stream.ReadMediaAsync(options, ct);

    /// <summary>Closes the stream exactly once and frees its bounded slot.</summary>
    public async ValueTask DisposeAsync()
    {
        try { await _stream.DisposeAsync(); }
        finally { Interlocked.Exchange(ref _release, null)?.Invoke(); }
    }
}
