using System.Net.Sockets;

namespace IxveLia.HikProtocol;

/// <summary>
/// Command calls share one session; streams are capped by a semaphore whose slot is held until the
/// returned stream object is disposed.
/// </summary>
public sealed class HikNvrClient : IAsyncDisposable
{
    private readonly HikNvrOptions _options;
    /// <summary>
    /// Serializes connect and dispose so a login can never race a logout.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _streams;
    private HikSession? _session;
    private int _disposed;

    // Validates operational limits before any socket opens.
    public HikNvrClient(HikNvrOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Host);
        // The cap sizes the stream semaphore, so zero would block every stream forever.
        if (options.MaximumConcurrentStreams is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(options.MaximumConcurrentStreams));

        _options = options;
        _streams = new(options.MaximumConcurrentStreams, options.MaximumConcurrentStreams);
    }

    // Indicates whether a command/event session is currently usable.
    public bool IsConnected => _session is { IsDisposed: false };

    // Negotiates the native Hikvision encoded-password challenge.
    public async Task ConnectAsync(ReadOnlyMemory<char> password, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            // A client connects at most once; even after its session dies, reconnecting needs a
            // new client.
            if (_session != null) throw new InvalidOperationException("Already connected. Use a new client after disconnect.");

            _session = await new HikAuthentication().LoginAsync(
                _options.Host, _options.Port, _options.Username, password,
                ct: ct, diagnostics: _options.Diagnostics);
        }
        finally { _gate.Release(); }
    }

    // Returns the live session or fails when not connected.
    private HikSession Session => _session is { IsDisposed: false } s ? s : throw new InvalidOperationException("Client is not connected.");

    // Returns the device description retained from login.
    public HikDeviceInfo GetDeviceInfo() => Session.GetDeviceInfo();

    // Retrieves IPv4 channel and media attributes from the NVR.
    public Task<IReadOnlyList<HikChannel>> GetChannelsAsync(
        CancellationToken ct = default, bool includeNames = true) =>
        new HikChannelService(Session).GetChannelsAsync(ct, includeNames);

    // Reads a bounded recordings page from the command service.
    public Task<IReadOnlyList<HikRecording>> FindRecordingsAsync(
        int channel, HikNvrTime from, HikNvrTime to, CancellationToken ct = default) =>
        new HikRecordingService(Session).FindAsync(channel, from, to, 255u, ct);

    // Opens live streaming and releases the bounded slot only after disposal.
    public async Task<HikLiveView> StartLiveViewAsync(
        int nvrChannel,
        HikStreamKind stream = HikStreamKind.Sub,
        CancellationToken ct = default)
    {
        var session = Session;
        // Linking to the session lifetime lets a wait for a free slot end when the session closes
        // instead of hanging.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Lifetime);
        await _streams.WaitAsync(linked.Token);
        try
        {
            var opened = await new HikLiveViewService(session)
                .OpenAsync(nvrChannel, stream, linked.Token);
            // The slot passes to the live view, which releases it on disposal.
            return new HikLiveView(opened, () => _streams.Release());
        }
        catch
        {
            // Any failure after acquiring the slot must give it back, or the cap shrinks
            // permanently.
            _streams.Release();
            throw;
        }
    }

    // Opens playback and releases the bounded stream slot after disposal.
    public async Task<HikPlaybackStream> StartPlaybackAsync(
        int nvrChannel,
        HikNvrTime from,
        HikNvrTime to,
        CancellationToken ct = default)
    {
        var session = Session;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Lifetime);
        await _streams.WaitAsync(linked.Token);
        try
        {
            var stream = await new HikPlaybackService(session).OpenAsync(nvrChannel, from, to, linked.Token);
            // Set only after the open succeeds, so the catch below remains the sole release on
            // failure.
            stream.Release = () => _streams.Release();
            return stream;
        }
        catch { _streams.Release(); throw; }
    }

    // Logs out and closes the command session exactly once.
    public async ValueTask DisposeAsync()
    {
        // Waits for any in-flight connect, so a session created concurrently is still logged out.
        await _gate.WaitAsync();
        try
        {
            // A second dispose returns at once without logging out again.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            var s = _session;
            if (s != null)
            {
                try
                {
                    // Logout is bounded to five seconds so an unresponsive device cannot stall
                    // disposal; the session is disposed even if logout fails.
                    using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await s.LogoutAsync(stop.Token);
                }
                finally { await s.DisposeAsync(); }
            }
        }
        finally { _gate.Release(); }
    }
}
