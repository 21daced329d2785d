/*
 * Defines the contracts one recorder client implements and the result types they return.
 * INvrClient merges login, camera listing, live view, recorded playback, export download, events
 * and diagnostics into one async-disposable object, so a caller holding a single client reaches
 * every operation for one NvrDevice.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Core.Abstractions;

public sealed class DiagnosticReport
{
    public bool Reachable { get; set; }
    public int HttpStatus { get; set; }
    public string AuthMode { get; set; } = "unknown";
    public TimeSpan Latency { get; set; }
    public string Details { get; set; } = string.Empty;
    public DeviceCapabilities Capabilities { get; set; } = new();
}

public sealed class LiveOpenResult
{
    /// <summary>
    /// required forces every object initializer to set Transport, while MediaUri may stay null and
    /// Description empty.
    /// </summary>
    public required MediaTransport Transport { get; init; }
    public Uri? MediaUri { get; init; }
    public string Description { get; init; } = "";
}

public sealed class PlaybackOpenResult
{
    public required MediaTransport Transport { get; init; }
    public Uri? MediaUri { get; init; }
    public string Description { get; init; } = "";
}

public interface INvrDiagnostics
{
    Task<DiagnosticReport> DiagnoseAsync(CancellationToken ct = default);
}

public interface INvrLogin
{
    NvrDevice Device { get; }
    Task ConnectAsync(CancellationToken ct = default);
}

public interface ICameraCatalog
{
    Task<IReadOnlyList<CameraChannel>> ListCamerasAsync(CancellationToken ct = default);
}

public interface INvrEvents
{
    Task<IReadOnlyList<CctvEvent>> SearchEventsAsync(CameraChannel camera, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct = default);
    /// <summary>
    /// SearchEventsAsync returns a finished list for one camera and UTC window, while
    /// SubscribeEventsAsync yields events one by one until the token is cancelled or the sequence
    /// ends.
    /// </summary>
    IAsyncEnumerable<CctvEvent> SubscribeEventsAsync(CancellationToken ct = default);
}

public enum MediaTransport
{
    Rtsp,
    Http,
    Native
}

/// <summary>Everything one recorder client offers; providers hand it out per device.</summary>
public interface INvrClient : INvrLogin, ICameraCatalog, ILiveViewService, IRecordingPlaybackService,
    IRecordingExportService, INvrEvents, INvrDiagnostics, IAsyncDisposable
{
}
