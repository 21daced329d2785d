using System.Diagnostics;
using System.Runtime.CompilerServices;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Hikvision.Sdk;

namespace IxveLia.CCTV.Hikvision;

/// <summary>
/// NVR Hikvision przez oficjalne HCNetSDK — jedyny port 8000.
/// <para>Brak świadomego HTTP/WWW/RTSP 554 do NVR ani kamer.</para>
/// </summary>
public sealed class SdkNvrClient:INvrClient, INvrLogin, ICameraCatalog, ILiveViewService,
    IRecordingPlaybackService, IRecordingExportService, INvrEvents, INvrDiagnostics, IAsyncDisposable
{
    public NvrDevice Device { get; }

    private readonly string _password;
    /// <summary>
    /// -1 marks "not logged in", and every lazy path tests for any negative value.
    /// </summary>
    private int _userId = -1;

    public SdkNvrClient(NvrDevice device, string password)
    {
        Device = device;
        _password = password;
    }

    /// <summary>
    /// The interface-named methods forward to the descriptive implementations below, so the
    /// behaviour lives in one place.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct = default) => ProbeAsync(ct);
    public Task<IReadOnlyList<CameraChannel>> ListCamerasAsync(CancellationToken ct = default) => DiscoverCamerasAsync(ct);
    public Task<IReadOnlyList<RecordingSegment>> SearchAsync(
        CameraChannel camera, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct = default)
        => SearchRecordingsAsync(camera, startUtc, endUtc, ct);
    public Task DownloadAsync(string locator, Stream destination, IProgress<long>? progress, CancellationToken ct = default)
        => DownloadRecordingAsync(locator, destination, progress, ct);

    /// <summary>
    /// Always throws, and the password argument is never read.
    /// </summary>
    public Task<LiveOpenResult> OpenLiveAsync(CameraChannel camera, StreamProfile profile, string password, CancellationToken ct = default)
        => throw new NotSupportedException("TCP 8000: użyj osobnego providera. " +
            "Ten klient SDK nie jest domyślną ścieżką UI.");

    public Task<PlaybackOpenResult> OpenPlaybackAsync(RecordingSegment segment,
        DateTimeOffset startUtc, DateTimeOffset endUtc, string password, CancellationToken ct = default)
        => throw new NotSupportedException("TCP 8000: użyj osobnego providera.");

    /// <summary>
    /// Login exceptions are thrown straight from the call instead of being stored in the returned
    /// task. Device.Status becomes Online only after a login that returned.
    /// </summary>
    public Task ProbeAsync(CancellationToken ct = default)
    {
        _userId = SdkEngine.Instance.Login(Device, _password);
        Device.Status = ConnectionStatus.Online;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<CameraChannel>> DiscoverCamerasAsync(CancellationToken ct = default)
    {
        // No camera query runs here; the result is whatever Device.Cameras holds once login has
        // run.
        if (_userId < 0) _userId = SdkEngine.Instance.Login(Device, _password);
        return Task.FromResult(Device.Cameras);
    }

    public Task<IReadOnlyList<RecordingSegment>> SearchRecordingsAsync(
        CameraChannel camera, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct = default)
    {
        if (_userId < 0) _userId = SdkEngine.Instance.Login(Device, _password);
        // Only the camera's ChannelNumber is passed on, and the cancellation token is not used by
        // the search.
        return Task.FromResult(SdkEngine.Instance.FindFiles(_userId, camera.ChannelNumber, startUtc, endUtc));
    }

    /// <summary>
    /// Pobranie pliku przez przedział czasu — wyłącznie HCNetSDK.
    /// " <paramref name="playbackUri"/> = sdk://{N}?start=ISO&amp;end=ISO ".
    /// </summary>
    public Task DownloadRecordingAsync(string playbackUri, Stream destination,
        IProgress<long>? progress, CancellationToken ct = default)
    {
        if (_userId < 0) _userId = SdkEngine.Instance.Login(Device, _password);
        ParseSdkUri(playbackUri, out var channel, out var start, out var end);
        // The engine's task is returned directly, so progress and cancellation are handled there.
        return SdkEngine.Instance.DownloadByTimeAsync(_userId, channel, start, end, destination, progress, ct);
    }

    public Task StreamLiveHttpAsync(CameraChannel camera, StreamProfile profile, Stream destination, CancellationToken ct = default)
        => throw new NotSupportedException("Wideo nie idzie HTTP/WWW — tylko SDK 8000.");

    public Uri BuildLiveRtspUri(CameraChannel camera, StreamProfile profile, string password)
        => new($"sdk://live/{camera.ChannelNumber}");

    public Uri BuildPlaybackRtspUri(RecordingSegment segment, DateTimeOffset startUtc, DateTimeOffset endUtc)
        => new($"sdk://play/{segment.TrackId}");

    public Task<IReadOnlyList<CctvEvent>> SearchEventsAsync(CameraChannel camera,
        DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CctvEvent>>(Array.Empty<CctvEvent>());

    /// <summary>
    /// Yields control once and then completes with no events.
    /// </summary>
    public async IAsyncEnumerable<CctvEvent> SubscribeEventsAsync([EnumeratorCancellation] CancellationToken ct = default)
    { await Task.Yield(); yield break; }

    /// <summary>
    /// Always performs a fresh login and times it, and both success and failure become a report
    /// rather than an exception.
    /// </summary>
    public Task<DiagnosticReport> DiagnoseAsync(CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            _userId = SdkEngine.Instance.Login(Device, _password);
            sw.Stop();
            // HttpStatus stays 0 because no HTTP request is made, and Latency covers only the
            // login.
            return Task.FromResult(new DiagnosticReport
            {
                Reachable = true,
                HttpStatus = 0,
                AuthMode = "Hikvision SDK port 8000 (protokół prywatny, nie WWW)",
                Latency = sw.Elapsed,
                Details = $"userId={_userId}; kamery={Device.Cameras.Count}; dll={HcNetNative.SdkDirectory}",
                Capabilities = Device.Capabilities
            });
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The failure report carries the exception message as Details and leaves capabilities
            // unset.
            return Task.FromResult(new DiagnosticReport
            {
                Reachable = false,
                AuthMode = "SDK 8000",
                Latency = sw.Elapsed,
                Details = ex.Message
            });
        }
    }

    /// <summary>
    /// Exposes the id to callers that make raw SDK calls, logging in first if no id is held.
    /// </summary>
    public int UserId
    {
        get
        {
            if (_userId < 0) _userId = SdkEngine.Instance.Login(Device, _password);
            return _userId;
        }
    }

    /// <summary>
    /// The out values start as channel 1 and a window from one minute ago to now, and each parsed
    /// piece overrides its default. Malformed input only leaves the defaults in place.
    /// </summary>
    public static void ParseSdkUri(string playbackUri, out int channel,
        out DateTimeOffset start, out DateTimeOffset end)
    {
        channel = 1;
        start = DateTimeOffset.UtcNow.AddMinutes(-1);
        end = DateTimeOffset.UtcNow;
        if (!playbackUri.StartsWith("sdk://", StringComparison.OrdinalIgnoreCase))
            return;
        var rest = playbackUri["sdk://".Length..];
        // Splits at the first '?' only, so later question marks stay part of the query.
        var parts = rest.Split('?', 2);
        // A channel that is not numeric keeps the default of 1.
        if (int.TryParse(parts[0].Split('/')[0], out var number)) channel = number;
        if (parts.Length < 2) return;
        // Keys are matched exactly and case-sensitively. A repeated key makes the last one win,
        // and unknown keys are ignored.
        foreach (var kv in parts[1].Split('&'))
        {
            var p = kv.Split('=', 2);
            if (p.Length != 2) continue;
            // Percent-escapes are decoded, so an offset written as %2B01:00 becomes +01:00 before
            // parsing.
            var val = Uri.UnescapeDataString(p[1]);
            // A value that is present but unparseable does not keep the default, because TryParse
            // sets the out value to DateTimeOffset.MinValue on failure.
            if (p[0] == "start") DateTimeOffset.TryParse(val, out start);
            if (p[0] == "end") DateTimeOffset.TryParse(val, out end);
        }
    }

    /// <summary>
    /// Completes immediately and leaves the login id as it is.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
