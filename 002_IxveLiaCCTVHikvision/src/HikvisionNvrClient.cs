/*
 * Talks to a Hikvision recorder over ISAPI HTTP(S). It probes the device, builds the camera list,
 * searches and downloads recordings, reads historical and live events, and builds RTSP URLs for
 * live view and playback. One handler holds the digest/basic credentials and is shared by two
 * HttpClients. The 25-second client serves request/response calls through SendAsync and its
 * four-slot semaphore; the untimed client serves the live HTTP preview and snapshot loops, which
 * bypass the semaphore. Results are written back onto the shared NvrDevice: status, identity
 * fields, capability flags and the camera list. DiscoverCamerasAsync sets the stream and track ids
 * that the search, event and RTSP methods later read from each CameraChannel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Microsoft.Extensions.Logging;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Core.Time;
using IxveLia.CCTV.Hikvision.Xml;

namespace IxveLia.CCTV.Hikvision;

/// <summary>
/// Hikvision NVR/DVR over ISAPI (HTTP/HTTPS): catalog, RTSP URLs for live view / playback,
/// recording download, event alert stream and diagnostics.
///
/// Live video transport:
///   1. Primary: RTSP from <see cref="BuildLiveRtspUri"/> → FFmpeg/ffplay (<c>Streaming/Channels</c>).
///   2. Fallback when RTSP is blocked: <see cref="StreamLiveHttpAsync"/> → ISAPI <c>httpPreview</c>
///      (MJPEG), then its snapshot poller (<c>Streaming/channels/{id}/picture</c>).
///   3. Last resort: the vendor SDK (not this class) on port <see cref="NvrDevice.SdkPort"/>.
/// </summary>
public sealed class HikvisionNvrClient : INvrClient, INvrLogin, ICameraCatalog, ILiveViewService, IRecordingPlaybackService, IRecordingExportService, INvrEvents, INvrDiagnostics, IAsyncDisposable
{
    /// <summary>
    /// Bounded client for ordinary ISAPI calls; it owns the handler, so disposing it also disposes
    /// _handler.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Untimed client for long-lived media reads; it borrows _handler and must be disposed before
    /// _http.
    /// </summary>
    private readonly HttpClient _streamHttp;
    private readonly HttpClientHandler _handler;
    /// <summary>
    /// Kept for playback URIs, which get credentials injected; live URIs take the password as a
    /// parameter instead.
    /// </summary>
    private readonly string _password;
    private readonly ILogger? _log;

    public NvrDevice Device { get; }

    /// <summary>
    /// Limits SendAsync to four requests in flight on _http; calls made directly on _streamHttp are
    /// not counted.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 4, maxCount: 4);

    public HikvisionNvrClient(NvrDevice device, string password, ILogger? log = null)
    {
        Device = device;
        _password = password;
        _log = log;

        // The handler answers the recorder's auth challenge with these credentials;
        // PreAuthenticate lets later requests to the same URI send them up front.
        _handler = new HttpClientHandler
        {
            Credentials = new NetworkCredential(device.Username, password),
            PreAuthenticate = true,
            AllowAutoRedirect = true,
        };
        if (!device.ValidateTls)
        {
            // NVRs often ship self-signed certificates.
            _handler.ServerCertificateCustomValidationCallback =
                (_, _, _, _) => true;
        }
        else
        {
            // With ValidateTls set, a certificate is accepted only when the platform reports no
            // policy errors.
            _handler.ServerCertificateCustomValidationCallback =
                (_, _, _, errors) => errors == System.Net.Security.SslPolicyErrors.None;
        }

        // 25 s covers one ordinary ISAPI request; long reads are meant for _streamHttp instead.
        _http = new HttpClient(_handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(25),
            BaseAddress = BuildBase(),
        };
        // Only _http asks for XML by default; streaming requests set their own Accept headers.
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("IxveLia-CCTV/0.1");

        // disposeHandler is false so this client can be disposed without tearing down the handler
        // _http still uses.
        _streamHttp = new HttpClient(_handler, disposeHandler: false)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            BaseAddress = BuildBase(),
        };
        _streamHttp.DefaultRequestHeaders.UserAgent.ParseAdd("IxveLia-CCTV/0.1");
    }

    private Uri BuildBase()
    {
        var scheme = Device.UseHttps ? "https" : "http";
        return new Uri($"{scheme}://{Device.Host}:{Device.HttpPort}/");
    }

    // --- Core abstraction delegation ---

    public Task ConnectAsync(CancellationToken ct = default) => ProbeAsync(ct);
    /// <summary>
    /// The core interfaces are thin wrappers over the ISAPI-specific methods below, so both names
    /// share one implementation.
    /// </summary>
    public Task<IReadOnlyList<CameraChannel>> ListCamerasAsync(CancellationToken ct = default) => DiscoverCamerasAsync(ct);
    public Task<IReadOnlyList<RecordingSegment>> SearchAsync(CameraChannel camera, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct = default) => SearchRecordingsAsync(camera, startUtc, endUtc, ct);
    public Task DownloadAsync(string locator, Stream destination, IProgress<long>? progress, CancellationToken ct = default) => DownloadRecordingAsync(locator, destination, progress, ct);

    /// <summary>
    /// No network call is made; the RTSP URI is built locally and handed back as an already
    /// completed task.
    /// </summary>
    public Task<LiveOpenResult> OpenLiveAsync(CameraChannel camera, StreamProfile profile, string password, CancellationToken ct = default)
    {
        var uri = BuildLiveRtspUri(camera, profile, password);
        return Task.FromResult(new LiveOpenResult { Transport = MediaTransport.Rtsp, MediaUri = uri, Description = "ISAPI+RTSP" });
    }

    /// <summary>
    /// startUtc and endUtc matter only when the segment has no playbackURI of its own.
    /// </summary>
    public Task<PlaybackOpenResult> OpenPlaybackAsync(RecordingSegment segment, DateTimeOffset startUtc, DateTimeOffset endUtc, string password, CancellationToken ct = default)
    {
        var uri = BuildPlaybackRtspUri(segment, startUtc, endUtc);
        return Task.FromResult(new PlaybackOpenResult { Transport = MediaTransport.Rtsp, MediaUri = uri, Description = "ISAPI playbackURI / RTSP" });
    }

    /// <summary>Verifies ISAPI (HTTP digest/basic auth), loads deviceInfo and learns capabilities.</summary>
    public async Task ProbeAsync(CancellationToken ct = default)
    {
        // Status moves to Connecting before the request, then to Online or to a failure state in
        // the matching catch.
        Device.Status = ConnectionStatus.Connecting;
        try
        {
            // GetStringAsync throws HttpRequestException carrying the HTTP status on non-success,
            // which drives the catch filters below.
            var xml = await GetStringAsync("ISAPI/System/deviceInfo", ct);
            var doc = IsapiXml.Parse(xml);
            Device.Model = IsapiXml.ValueLocal(doc, "model") ?? IsapiXml.ValueLocal(doc, "deviceType");
            Device.Firmware = IsapiXml.ValueLocal(doc, "firmwareVersion");
            Device.SerialNumber = IsapiXml.ValueLocal(doc, "serialNumber");
            // A display name the user already set is kept; otherwise deviceName is used, then the
            // host.
            Device.DisplayName = string.IsNullOrWhiteSpace(Device.DisplayName)
                ? IsapiXml.ValueLocal(doc, "deviceName") ?? Device.Host
                : Device.DisplayName;
            Device.Capabilities.Isapi = true;
            Device.Capabilities.DigestAuth = true; // HttpClient negotiated digest/basic successfully.
            Device.Status = ConnectionStatus.Online;
            Device.LastError = null;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            Device.Status = ConnectionStatus.AuthFailed;
            Device.LastError = "Błędny login lub hasło ISAPI.";
            throw;
        }
        catch (TaskCanceledException)
        {
            Device.Status = ConnectionStatus.Timeout;
            Device.LastError = "Przekroczono czas oczekiwania.";
            throw;
        }
        catch (HttpRequestException ex)
        {
            Device.Status = ConnectionStatus.Offline;
            Device.LastError = ex.Message;
            throw;
        }
    }

    /// <summary>
    /// Discovers cameras. Prefers <c>Streaming/channels</c> (separate <c>StreamingChannel</c>
    /// elements; main stream ends in "01", sub stream "02"), then fills names/online state from
    /// <c>ContentMgmt/InputProxy/channels</c> (IPC-side cameras on an NVR).
    /// </summary>
    public async Task<IReadOnlyList<CameraChannel>> DiscoverCamerasAsync(CancellationToken ct = default)
    {
        // Keyed by channel number so main and sub stream entries for one channel merge into a
        // single CameraChannel.
        var cameras = new Dictionary<int, CameraChannel>();
        // Channels whose main stream is disabled; consulted only when the status endpoint cannot
        // be read.
        var disabled = new HashSet<int>();

        // Each of the three endpoints is optional: a Skippable failure is logged and the next
        // source is tried.
        try
        {
            var xml = await GetStringAsync("ISAPI/Streaming/channels", ct);
            Device.Capabilities.StreamingChannels = true;
            var doc = IsapiXml.Parse(xml);
            foreach (var el in IsapiXml.DescendantsLocal(doc, "StreamingChannel"))
            {
                var idText = IsapiXml.ValueLocal(el, "id");
                if (!int.TryParse(idText, out var id)) continue;
                // Stream ids encode channel*100+stream, e.g. id 1602 gives channel 16 and stream 2
                // (sub), while id 101 gives channel 1 main.
                var channelNumber = id / 100;
                var stream = id % 100; // 01 main, 02 sub
                if (!cameras.TryGetValue(channelNumber, out var cam))
                {
                    // Default ids follow the same channel*100+stream rule; HasSubStream stays
                    // false until a stream-2 entry is seen.
                    cam = new CameraChannel
                    {
                        DeviceId = Device.Id,
                        ChannelNumber = channelNumber,
                        Name = IsapiXml.ValueLocal(el, "channelName") ?? $"Kanał {channelNumber}",
                        MainStreamId = channelNumber * 100 + 1,
                        SubStreamId = channelNumber * 100 + 2,
                        RecordingTrackId = channelNumber * 100 + 1,
                        HasSubStream = false,
                    };
                    cameras[channelNumber] = cam;
                }
                // The actual ids reported by the device override the computed defaults.
                if (stream == 1) cam.MainStreamId = id;
                if (stream == 2) { cam.SubStreamId = id; cam.HasSubStream = true; }
                // Only a disabled main stream marks the camera offline; a disabled sub stream is
                // ignored.
                if (string.Equals(IsapiXml.ValueLocal(el, "enabled"), "false", StringComparison.OrdinalIgnoreCase) && stream == 1)
                { cam.Online = false; disabled.Add(channelNumber); }
            }
        }
        catch (Exception ex) when (Skippable(ex))
        {
            _log?.LogWarning(ex, "Streaming/channels niedostępne");
        }

        try
        {
            var xml = await GetStringAsync("ISAPI/ContentMgmt/InputProxy/channels", ct);
            Device.Capabilities.InputProxyChannels = true;
            var doc = IsapiXml.Parse(xml);
            foreach (var el in IsapiXml.DescendantsLocal(doc, "InputProxyChannel"))
            {
                var idText = IsapiXml.ValueLocal(el, "id");
                if (!int.TryParse(idText, out var id)) continue;
                // InputProxy ids are taken as channel numbers directly, so a proxy-only channel
                // gets new entries with computed stream ids.
                if (!cameras.TryGetValue(id, out var cam))
                {
                    cam = new CameraChannel { DeviceId = Device.Id, ChannelNumber = id, MainStreamId = id * 100 + 1, SubStreamId = id * 100 + 2, RecordingTrackId = id * 100 + 1 };
                    cameras[id] = cam;
                }
                // A proxy-side name replaces the streaming channel name when present; a blank
                // result falls back to a generated name.
                cam.Name = IsapiXml.ValueLocal(el, "name") ?? cam.Name;
                if (string.IsNullOrWhiteSpace(cam.Name)) cam.Name = $"Kanał {id}";
                var ip = IsapiXml.DescendantsLocal(el, "ipAddress").FirstOrDefault();
                // Only the first ipAddress element under the channel is read; with none, SourceIp
                // becomes null.
                cam.SourceIp = ip?.Value;
            }
        }
        catch (Exception ex) when (Skippable(ex))
        {
            _log?.LogInformation(ex, "InputProxy/channels niedostępne (typowe dla kamery, nie NVR).");
        }

        // Enrich online state from InputProxy status when present.
        try
        {
            var xml = await GetStringAsync("ISAPI/ContentMgmt/InputProxy/channels/status", ct);
            var doc = IsapiXml.Parse(xml);
            foreach (var el in IsapiXml.DescendantsLocal(doc, "InputProxyChannelStatus"))
            {
                // Status entries for channels not already discovered are ignored rather than
                // added.
                if (!int.TryParse(IsapiXml.ValueLocal(el, "id"), out var id)) continue;
                if (!cameras.TryGetValue(id, out var cam)) continue;
                var online = IsapiXml.ValueLocal(el, "online");
                cam.Online = string.Equals(online, "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) when (Skippable(ex))
        {
            // No status endpoint (typical for cameras) — assume online, but for disabled channels.
            foreach (var c in cameras.Values) c.Online = !disabled.Contains(c.ChannelNumber);
        }

        // Sorted by channel number so the list order is stable regardless of the order the
        // endpoints returned elements.
        Device.Cameras = cameras.Values.OrderBy(c => c.ChannelNumber).ToList();
        return Device.Cameras;
    }

    /// <summary>
    /// Manual recording search (<c>POST ContentMgmt/search</c>), paginated in 50-result windows.
    /// Segments carry a <c>playbackURI</c> which is kept verbatim.
    /// </summary>
    public async Task<IReadOnlyList<RecordingSegment>> SearchRecordingsAsync(CameraChannel camera, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct = default)
    {
        var results = new List<RecordingSegment>();
        // Result offset sent as searchResultPosition; it grows by the number of matches on each
        // page.
        var position = 0;
        do
        {
            ct.ThrowIfCancellationRequested();
            // A fresh searchID per page request.
            var searchId = Guid.NewGuid().ToString();
            var body = $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <CMSearchDescription>
                  <searchID>{searchId}</searchID>
                  <trackIDList><trackID>{camera.RecordingTrackId}</trackID></trackIDList>
                  <timeSpanList>
                    <timeSpan>
                      <startTime>{HikvisionTime.ToIsoUtc(startUtc)}</startTime>
                      <endTime>{HikvisionTime.ToIsoUtc(endUtc)}</endTime>
                    </timeSpan>
                  </timeSpanList>
                  <maxResults>{IsapiCapabilityMaxResults}</maxResults>
                  <searchResultPosition>{position}</searchResultPosition>
                </CMSearchDescription>
                """;
            var xml = await PostStringAsync("ISAPI/ContentMgmt/search", body, ct);
            var doc = IsapiXml.Parse(xml);
            // Two status element names are checked; an absent status becomes empty, which ends the
            // loop after this page.
            var status = IsapiXml.ValueLocal(doc, "responseStatusStrg")
                         ?? IsapiXml.ValueLocal(doc, "statusString")
                         ?? "";
            var matches = IsapiXml.DescendantsLocal(doc, "searchMatchItem").ToList();
            foreach (var m in matches)
            {
                var uri = IsapiXml.ValueLocal(m, "playbackURI");
                // Matches without a playbackURI or without both start and end times are dropped,
                // since they cannot be replayed.
                if (string.IsNullOrWhiteSpace(uri)) continue;
                var timeSpan = IsapiXml.DescendantsLocal(m, "timeSpan").FirstOrDefault();
                var start = timeSpan is null ? null : IsapiXml.ValueLocal(timeSpan, "startTime");
                var end = timeSpan is null ? null : IsapiXml.ValueLocal(timeSpan, "endTime");
                if (start is null || end is null) continue;
                results.Add(new RecordingSegment
                {
                    TrackId = IsapiXml.ValueLocal(m, "trackID") ?? camera.RecordingTrackId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StartUtc = HikvisionTime.ParseDeviceTime(start),
                    EndUtc = HikvisionTime.ParseDeviceTime(end),
                    PlaybackUri = WebUtility.HtmlDecode(uri),
                    Codec = IsapiXml.ValueLocal(m, "codecType"),
                    ContentType = IsapiXml.ValueLocal(m, "contentType"),
                    RecordType = IsapiXml.ValueLocal(m, "metadataDescriptor"),
                });
            }
            Device.Capabilities.RecordingSearch = true;
            // Paging continues only on MORE with at least one match, so a MORE reply with no items
            // cannot loop forever.
            var more = string.Equals(status, "MORE", StringComparison.OrdinalIgnoreCase) && matches.Count > 0;
            if (!more) break;
            position += matches.Count;
        }
        while (position <= IsapiMaxSearchPages * 50);
        // Pages are merged and then ordered by start time, since the device's item order is not
        // relied on.
        return results.OrderBy(r => r.StartUtc).ToList();
    }

    /// <summary>
    /// Streams a recording container (MP4) via <c>ContentMgmt/download</c> using the segment's
    /// <c>playbackURI</c>. Bytes go straight to <paramref name="destination"/>.
    /// </summary>
    public async Task DownloadRecordingAsync(string playbackUri, Stream destination, IProgress<long>? progress, CancellationToken ct = default)
    {
        var body = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <downloadRequest>
              <playbackURI>{SecurityElement.Escape(playbackUri)}</playbackURI>
            </downloadRequest>
            """;
        using var req = new HttpRequestMessage(HttpMethod.Post, "ISAPI/ContentMgmt/download");
        req.Content = new StringContent(body, Encoding.UTF8, "application/xml");
        // ResponseHeadersRead lets the body be copied as it arrives; the gate slot in SendAsync is
        // released once headers are in.
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        Device.Capabilities.RecordingDownload = true;
        var src = await resp.Content.ReadAsStreamAsync(ct);
        // The source stream is disposed after copying; destination stays open and belongs to the
        // caller.
        await using var s = src;
        await CopyAsync(s, destination, progress, ct);
    }

    /// <summary>
    /// Live view over ISAPI HTTP (no RTSP). Order of attempts:
    ///   1. <c>ISAPI/Streaming/channels/{id}/httpPreview</c> — continuous stream.
    ///   2. Snapshot poller: <c>Streaming/channels/{id}/picture</c> every ~250 ms → concatenated JPEGs.
    /// Media bytes are written to <paramref name="destination"/> (FFmpeg stdin or a push MemoryStream).
    /// </summary>
    public async Task StreamLiveHttpAsync(CameraChannel camera, StreamProfile profile, Stream destination, CancellationToken ct = default)
    {
        // The sub stream is used only when asked for and when discovery actually found one;
        // otherwise the main stream is used.
        var streamId = profile == StreamProfile.Sub && camera.HasSubStream ? camera.SubStreamId : camera.MainStreamId;
        // Both spellings are tried in order, since only the path casing differs between them.
        var previewPaths = new[]
        {
            $"ISAPI/Streaming/channels/{streamId}/httpPreview",
            $"ISAPI/Streaming/channels/{streamId}/httppreview",
        };

        // Records whether any bytes reached destination, so a mid-stream failure is not followed
        // by a second format.
        var written = new Written();
        foreach (var path in previewPaths)
        {
            ct.ThrowIfCancellationRequested();
            using var req = new HttpRequestMessage(HttpMethod.Get, path);
            // _streamHttp has no default Accept header, so the media types are set per request.
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("video/mpeg"));
            HttpResponseMessage? resp = null;
            try
            {
                resp = await _streamHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // A non-success reply is dropped and the next path is tried; after both fail, the
                // snapshot loop takes over.
                if (!resp.IsSuccessStatusCode)
                {
                    resp.Dispose();
                    continue;
                }
                Device.Capabilities.Pictures = true;
                await using var body = await resp.Content.ReadAsStreamAsync(ct);
                // The copy runs until the device closes the stream; a normal end returns without
                // trying the snapshot fallback.
                await CopyAsync(body, destination, written, ct);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on rather than treated as an unavailable endpoint.
                resp?.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                _log?.LogInformation(ex, "httpPreview {Path} niedostępne", path);
                resp?.Dispose();
                // Once preview bytes reached the destination, another format must not follow them.
                if (written.Any) throw;
            }
        }

        // Reached only when neither preview path produced bytes.
        await StreamMjpegAsync(streamId, destination, ct);
    }

    /// <summary>Snapshot → multipart MJPEG on <paramref name="destination"/> until cancelled or the peer closes.</summary>
    private async Task StreamMjpegAsync(int streamId, Stream destination, CancellationToken ct)
    {
        // Each frame is prefixed with a multipart boundary named ffmpeg and a JPEG content-type
        // header, then followed by CRLF.
        var boundary = Encoding.ASCII.GetBytes("--ffmpeg\r\nContent-Type: image/jpeg\r\n\r\n");
        var nl = "\r\n"u8.ToArray();

        while (!ct.IsCancellationRequested)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"ISAPI/Streaming/channels/{streamId}/picture");
            // The first failed snapshot ends the loop with an exception naming the SDK port as the
            // remaining option.
            using var resp = await _streamHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"Brak httpPreview i snapshot (HTTP {(int)resp.StatusCode}). "
                      + $"Bez RTSP zostaje SDK na porcie {Device.SdkPort}.");
            Device.Capabilities.Pictures = true;
            var jpeg = await resp.Content.ReadAsByteArrayAsync(ct);
            await destination.WriteAsync(boundary, ct);
            await destination.WriteAsync(jpeg, ct);
            await destination.WriteAsync(nl, ct);
            await destination.FlushAsync(ct);
            // Frame rate is at most about 4 fps: 250 ms of delay plus the request time per frame.
            // Task.Delay throws on cancellation, ending the loop.
            await Task.Delay(TimeSpan.FromMilliseconds(250), ct); // ~4 fps
        }
    }

    /// <summary>
    /// A failure that one optional endpoint may end in: anything but cancellation and a recorder
    /// that does not answer at all.
    /// </summary>
    private static bool Skippable(Exception ex) => ex is not (OperationCanceledException or HttpRequestException { StatusCode: null });

    /// <summary>
    /// Any Report call marks that bytes were written; the running total itself is not kept.
    /// </summary>
    private sealed class Written : IProgress<long> { public bool Any; public void Report(long value) => Any = true; }

    /// <summary>
    /// Copies in 64 KiB chunks until ReadAsync returns 0, reporting the cumulative byte count after
    /// each write, e.g. 65536 then 131072.
    /// </summary>
    private static async Task CopyAsync(Stream src, Stream dest, IProgress<long>? progress, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
            progress?.Report(total);
        }
    }

    /// <summary>RTSP URL for live view.</summary>
    public Uri BuildLiveRtspUri(CameraChannel camera, StreamProfile profile, string password)
    {
        // Same stream selection as the HTTP preview, so both transports show the same profile.
        var streamId = profile == StreamProfile.Sub && camera.HasSubStream ? camera.SubStreamId : camera.MainStreamId;
        // Escaping keeps reserved characters out of the authority, e.g. a password p@ss becomes
        // p%40ss and cannot be read as the host separator.
        var user = Uri.EscapeDataString(Device.Username);
        var pass = Uri.EscapeDataString(password);
        return new Uri($"rtsp://{user}:{pass}@{Device.Host}:{Device.RtspPort}/Streaming/Channels/{streamId}");
    }

    /// <summary>RTSP URL for playback — the device's own <c>playbackURI</c> taken verbatim.</summary>
    public Uri BuildPlaybackRtspUri(RecordingSegment segment, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        // Prefer the device-provided playbackURI untouched.
        var uri = segment.PlaybackUri;
        // The fallback track URL encodes the requested range with the compact UTC time format.
        if (string.IsNullOrWhiteSpace(uri))
        {
            // Fallback when the segment was synthesized without a playbackURI: classic track URL.
            uri = $"rtsp://{Device.Host}:{Device.RtspPort}/Streaming/tracks/{segment.TrackId}/?" +
                  $"starttime={HikvisionTime.ToCompactUtc(startUtc)}&endtime={HikvisionTime.ToCompactUtc(endUtc)}";
        }
        var builder = new UriBuilder(uri);
        // Credentials are added only when the URI has no user name yet, so userinfo supplied by
        // the device is kept.
        if (string.IsNullOrEmpty(builder.UserName))
        {
            builder.UserName = Uri.EscapeDataString(Device.Username);
            builder.Password = Uri.EscapeDataString(_password);
        }
        Device.Capabilities.RtspPlayback = true;
        return builder.Uri;
    }

    /// <summary>
    /// Historical events from ISAPI: a per-metadata <c>ContentMgmt/search</c> over the given
    /// range. Stops at the first descriptor that yields events.
    /// </summary>
    public async Task<IReadOnlyList<CctvEvent>> SearchEventsAsync(CameraChannel camera, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct = default)
    {
        // Metadata descriptors worth scanning; up to 64 results each.
        var descriptors = new[] { "//recordType.meta.hikvision.com/motion", "//metadata.psia.org/VideoMotion", "VMD", "linedetection", "fielddetection" };
        var events = new List<CctvEvent>();
        // A null camera yields an empty list instead of a request.
        if (camera is null) return events;
        // Descriptors are tried in order; the first one that produces events ends the scan.
        foreach (var descriptor in descriptors)
        {
            try
            {
                var searchId = Guid.NewGuid().ToString();
                var body = $"""
                    <?xml version="1.0" encoding="UTF-8"?>
                    <CMSearchDescription>
                      <searchID>{searchId}</searchID>
                      <trackIDList><trackID>{camera.RecordingTrackId}</trackID></trackIDList>
                      <timeSpanList>
                        <timeSpan>
                          <startTime>{HikvisionTime.ToIsoUtc(startUtc)}</startTime>
                          <endTime>{HikvisionTime.ToIsoUtc(endUtc)}</endTime>
                        </timeSpan>
                      </timeSpanList>
                      <maxResults>64</maxResults>
                      <searchResultPosition>0</searchResultPosition>
                      <metadataList>
                        <metadataDescriptor>{descriptor}</metadataDescriptor>
                      </metadataList>
                    </CMSearchDescription>
                    """;
                var doc = IsapiXml.Parse(await PostStringAsync("ISAPI/ContentMgmt/search", body, ct));
                // A NO MATCH reply means this descriptor found nothing, so the next one is tried.
                if ((IsapiXml.ValueLocal(doc, "responseStatusStrg") ?? "")
                    .Contains("NO MATCH", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var m in IsapiXml.DescendantsLocal(doc, "searchMatchItem"))
                {
                    var timeSpan = IsapiXml.DescendantsLocal(m, "timeSpan").FirstOrDefault();
                    var start = timeSpan is null ? null : IsapiXml.ValueLocal(timeSpan, "startTime");
                    // Only a start time is required here, since an event is a point in time.
                    if (start is null) continue;
                    events.Add(new CctvEvent
                    {
                        DeviceId = Device.Id,
                        ChannelNumber = camera.ChannelNumber,
                        Type = IsapiXml.ValueLocal(m, "metadataDescriptor") ?? descriptor,
                        Description = "Zdarzenie z wyszukiwania ContentMgmt",
                        OccurredUtc = HikvisionTime.ParseDeviceTime(start),
                        Historical = true,
                    });
                }
                // Results are not merged across descriptors; events from later ones are never
                // added once a list is non-empty.
                if (events.Count > 0) break;
            }
            catch (Exception ex) when (Skippable(ex)) { /* descriptor not supported on this device */ }
        }
        return events;
    }

    /// <summary>
    /// <para><b>ISAPI HTTP event stream.</b> Long-lived <c>multipart/mixed</c>
    /// connection to <c>ISAPI/Event/notification/alertStream</c>: each part carries an
    /// <c>EventNotificationAlert</c> XML document (<c>eventType</c>, <c>channelID</c>,
    /// <c>eventState</c>, <c>eventDescription</c>).</para>
    /// </summary>
    public async IAsyncEnumerable<CctvEvent> SubscribeEventsAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "ISAPI/Event/notification/alertStream");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("multipart/mixed"));
        // Sent through SendAsync with ResponseHeadersRead, so the gate slot is freed while the
        // long-lived body is still being read.
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success reply ends the sequence with no events and no exception.
        if (!resp.IsSuccessStatusCode) yield break;
        Device.Capabilities.EventStream = true;

        var stream = await resp.Content.ReadAsStreamAsync(ct);
        await using var _ = stream;
        using var reader = new StreamReader(stream);
        var buffer = new StringBuilder();
        // Lines accumulate in buffer until the next boundary line marks the end of a part.
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;

            // Part headers / heartbeats tell us we have a full XML document buffered.
            if (line.StartsWith("--", StringComparison.Ordinal) && buffer.Length > 0)
            {
                // Part headers precede the XML, so everything before the first '<' is discarded.
                var xml = ExtractXml(buffer.ToString());
                buffer.Clear();
                if (xml is null) continue;
                // The event is built inside try and yielded outside it, because C# forbids yield
                // return in a try block that has a catch.
                CctvEvent? evt = null;
                try
                {
                    var doc = IsapiXml.Parse(xml);
                    evt = new CctvEvent
                    {
                        DeviceId = Device.Id,
                        Type = IsapiXml.ValueLocal(doc, "eventType") ?? "unknown",
                        Description = IsapiXml.ValueLocal(doc, "eventDescription") ?? IsapiXml.ValueLocal(doc, "eventState") ?? "",
                        ChannelNumber = int.TryParse(IsapiXml.ValueLocal(doc, "dynChannelID") ?? IsapiXml.ValueLocal(doc, "channelID"), out var ch) ? ch : null,
                        OccurredUtc = DateTimeOffset.UtcNow,
                    };
                }
                catch { }
                if (evt is not null) yield return evt;
                continue;
            }
            buffer.AppendLine(line);
        }
    }

    public async Task<DiagnosticReport> DiagnoseAsync(CancellationToken ct = default)
    {
        // Latency covers the gate wait plus a full request and body read.
        var sw = Stopwatch.StartNew();
        var report = new DiagnosticReport();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "ISAPI/System/deviceInfo");
            using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            sw.Stop();
            report.Latency = sw.Elapsed;
            // No EnsureSuccessStatusCode here, so a 401 or 404 is still reported with its code and
            // Reachable false.
            report.HttpStatus = (int)resp.StatusCode;
            report.Reachable = resp.IsSuccessStatusCode;
            // Auth mode: HttpClient digest used by default; basic returned by some firmwares.
            report.AuthMode = resp.Headers.WwwAuthenticate.ToString();
            if (string.IsNullOrWhiteSpace(report.AuthMode)) report.AuthMode = "digest/basic (zaakceptowane)";
            report.Details = "model=" + Device.Model + "; firmware=" + Device.Firmware;
            report.Capabilities = Device.Capabilities;
        }
        catch (Exception ex)
        {
            sw.Stop();
            report.Latency = sw.Elapsed;
            report.Reachable = false;
            report.Details = ex.Message;
        }
        return report;
    }

    /// <summary>
    /// Page size for SearchRecordingsAsync; the pagination cap multiplies IsapiMaxSearchPages by a
    /// literal 50 that matches it.
    /// </summary>
    private const int IsapiCapabilityMaxResults = 50;
    private const int IsapiMaxSearchPages = 100;

    private static string? ExtractXml(string part)
    {
        // For example, a part of header lines followed by an XML document returns the text from
        // its opening '<'; a part with no '<' returns null.
        var start = part.IndexOf('<');
        return start >= 0 ? part[start..] : null;
    }

    private async Task<string> GetStringAsync(string path, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        // The thrown HttpRequestException carries the status code that ProbeAsync and Skippable
        // inspect.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    private async Task<string> PostStringAsync(string path, string xml, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(xml, Encoding.UTF8, "application/xml") };
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        // Same failure behaviour as GetStringAsync, for XML bodies sent with POST.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, HttpCompletionOption opt, CancellationToken ct)
    {
        // Waiting happens before try so a cancelled wait, which never took a slot, does not
        // release one.
        await _gate.WaitAsync(ct);
        try
        {
            // The slot is released once this call returns; for ResponseHeadersRead that is after
            // headers, before the body is read.
            return await _http.SendAsync(req, opt, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        // _streamHttp goes first because it does not own the handler; disposing _http then
        // disposes the handler as well.
        _streamHttp.Dispose();
        _http.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }
}
