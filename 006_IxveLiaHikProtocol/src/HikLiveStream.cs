/*
 * Wraps a connected TCP client that carries live media and exposes it either as a timed,
 * byte-limited capture into a Stream or as an async sequence of packets and decoded media units. A
 * shared cancellation source and an atomically swapped client field tie together three shutdown
 * paths: the lifetime token, a failing heartbeat and disposal; whichever runs first disposes the
 * client, and the rest find it already null. An optional heartbeat runs in the background from
 * construction, and its stored failure is rethrown as an IOException to the active reader. One
 * reader may claim an instance, and either read method disposes the instance when it ends.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace IxveLia.HikProtocol;

public sealed class HikLiveStream : IAsyncDisposable
{
    private TcpClient? _client;
    private readonly CancellationTokenSource _closed = new();
    private readonly CancellationTokenRegistration _registration;
    /// <summary>
    /// Set from 0 to 1 by the first reader and never reset, so a second read fails even after the
    /// first has finished.
    /// </summary>
    private int _capturing;
    private readonly HikProtocolDiagnostics? _diagnostics;
    public int SystemHeaderLength { get; }
    internal HikLiveStream(
        TcpClient client,
        CancellationToken lifetime,
        int systemHeaderLength,
        HikProtocolDiagnostics? diagnostics = null,
        Func<TcpClient, CancellationToken, Task>? heartbeat = null,
        TimeSpan? heartbeatInterval = null)
    {
        _client = client;
        SystemHeaderLength = systemHeaderLength;
        _diagnostics = diagnostics;
        // Cancelling _closed stops the heartbeat and any reader, and exchanging the field to null
        // means only one of the shutdown paths disposes the client.
        _registration = lifetime.Register(() =>
        {
            _closed.Cancel();
            Interlocked.Exchange(ref _client, null)?.Dispose();
        });
        // With no interval given the heartbeat runs every 5 seconds; DisposeAsync awaits this
        // task, so it has to finish once _closed is cancelled.
        _heartbeat = heartbeat is null ? Task.CompletedTask : MaintainAsync(client, heartbeat, heartbeatInterval ?? TimeSpan.FromSeconds(5));
    }
    private readonly Task _heartbeat;
    private Exception? _heartbeatFailure;
    private async Task MaintainAsync(TcpClient client, Func<TcpClient, CancellationToken, Task> send, TimeSpan interval)
    {
        try
        {
            using var timer = new PeriodicTimer(interval);
            // Once _closed is cancelled the wait throws OperationCanceledException, which the
            // first catch swallows so the task completes normally.
            while (await timer.WaitForNextTickAsync(_closed.Token))
                await send(client, _closed.Token);
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Stored before cancelling, so a reader whose read then fails sees it in its exception
            // filter and reports the heartbeat failure instead of a timeout.
            _heartbeatFailure = exception;
            _closed.Cancel();
            Interlocked.Exchange(ref _client, null)?.Dispose();
        }
    }
    public async Task<HikCaptureResult> CaptureAsync(Stream output, TimeSpan duration, long maximumBytes = 64 * 1024 * 1024, TimeSpan? idleTimeout = null, CancellationToken ct = default)
    {
        if (output is null) throw new ArgumentNullException(nameof(output));
        ObjectDisposedException.ThrowIf(_client is null, this);
        if (Interlocked.CompareExchange(ref _capturing, 1, 0) != 0) throw new InvalidOperationException("This stream already has a reader.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        try
        {
            var stream = _client!.GetStream();
            var idle = idleTimeout ?? TimeSpan.FromSeconds(5);
            long total = 0, written = 0, packets = 0;
            var watch = Stopwatch.StartNew();
            // The capture ends normally once the requested duration has passed.
            while (watch.Elapsed < duration)
            {
                // A new source for each packet restarts the idle timer, so with the 5-second
                // default any gap over 5 seconds between packets ends the capture even if duration
                // is longer.
                using var idleGuard = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                idleGuard.CancelAfter(idle);
                try
                {
                    var packet = await HikLiveCodec.ReadPacketAsync(stream, idleGuard.Token, received =>
                    {
                        // The callback counts network bytes as they arrive, so crossing
                        // maximumBytes (64 MiB by default) aborts in the middle of a packet.
                        total += received;
                        if (total > maximumBytes) throw new InvalidDataException("Live receive byte limit reached.");
                    });
                    await output.WriteAsync(packet, linked.Token);
                    written += packet.Length; packets++;
                }
                catch (Exception) when (_heartbeatFailure is not null && !ct.IsCancellationRequested)
                {
                    throw new IOException("Live heartbeat send failed.", _heartbeatFailure);
                }
                catch (OperationCanceledException exception) when (!linked.IsCancellationRequested)
                {
                    throw new TimeoutException("Live media receive timed out.", exception);
                }
            }
            // Duration is checked only between packets, so the elapsed time can exceed it by up to
            // one packet wait.
            return new(written, packets, "Interleaved RTP packets as received", SystemHeaderLength, total, watch.Elapsed.TotalMilliseconds);
        }
        finally
        {
            // Runs on success and failure alike, so an instance serves one capture.
            await DisposeAsync();
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling before awaiting the heartbeat lets its loop exit; later calls find the client
        // already null and skip disposing it.
        _closed.Cancel();
        Interlocked.Exchange(ref _client, null)?.Dispose();
        _registration.Dispose();
        // MaintainAsync catches every exception, so this await does not throw.
        await _heartbeat;
    }
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadPacketsAsync(HikStreamingOptions? options = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        if (options is null)
            options = new();
        options.Validate();
        ObjectDisposedException.ThrowIf(_client is null, this);
        if (Interlocked.CompareExchange(ref _capturing, 1, 0) != 0) throw new InvalidOperationException("This stream already has a reader.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token);
        try
        {
            var network = _client!.GetStream();
            // second counts bytes in the current rate-limit window; measured counts bytes since
            // the last traffic report.
            long second = 0;
            var total = 0L;
            var measured = 0L;
            var stopwatch = Stopwatch.StartNew();
            var rate = Stopwatch.StartNew();
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                idle.CancelAfter(options.IdleTimeout);
                byte[] packet;
                try
                {
                    packet = await HikLiveCodec.ReadPacketAsync(network, idle.Token, received => { total += received; measured += received; });
                }
                catch (Exception) when (_heartbeatFailure is not null && !ct.IsCancellationRequested)
                {
                    throw new IOException("Live heartbeat send failed.", _heartbeatFailure);
                }
                catch (OperationCanceledException exception) when (!linked.IsCancellationRequested)
                {
                    throw new TimeoutException("Live media receive timed out.", exception);
                }
                // The window resets only when a packet arrives after a second has passed; with a
                // limit of 1,000,000, a packet that lifts the window to 1,000,001 bytes throws.
                if (stopwatch.Elapsed >= TimeSpan.FromSeconds(1)) { second = 0; stopwatch.Restart(); }
                second += packet.Length;
                if (second > options.MaximumBytesPerSecond) throw new IOException("Live receive bandwidth limit exceeded.");
                // Reports the running total and bits per second; 250,000 bytes over 1.25 s gives
                // 250,000 × 8 / 1.25 = 1,600,000.
                if (rate.Elapsed.TotalSeconds >= 1) { options.Traffic?.Report(new(total, measured * 8 / rate.Elapsed.TotalSeconds)); measured = 0; rate.Restart(); }
                // Leaving the enumeration early runs the finally block, which disposes the stream.
                yield return packet;
            }
        }
        finally
        {
            await DisposeAsync();
        }
    }
    /// <summary>
    /// The same token cancels both the packet reader and the decoder.
    /// </summary>
    public IAsyncEnumerable<HikMediaUnit> ReadMediaAsync(HikStreamingOptions? options = null, CancellationToken ct = default) => HikElementaryStream.DecodeAsync(ReadPacketsAsync(options, ct), ct, options?.Audio);
}
