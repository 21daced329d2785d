using System.Net;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Hikvision;
using IxveLia.CCTV.Hikvision.Providers;
using IxveLia.CCTV.Streaming;

namespace IxveLia.Tests;

[Collection("recorder")]
public class IsapiTests(StandInFixture nvr)
{
    static readonly DateTimeOffset Day = new(2024, 3, 1, 0, 0, 0, TimeSpan.Zero);
    NvrDevice Device(int? port = null) => new() { DisplayName = "", Host = "127.0.0.1", HttpPort = port ?? nvr.HttpPort, Username = StandInFixture.User, TransportKind = NvrTransportKind.IsapiRtsp };
    HikvisionNvrClient Client() => new(Device(), StandInFixture.Password);
    static NvrProviderFactory Factory() => new([new IsapiRtspProvider(), new Tcp8000ProviderSlot()]);
    static CameraChannel Camera(int channel) => new() { ChannelNumber = channel, MainStreamId = channel * 100 + 1, SubStreamId = channel * 100 + 2, RecordingTrackId = channel * 100 + 1 };

    [Fact]
    public async Task ProviderFactory_CreatesTheIsapiClientAndRefusesOtherKinds()
    {
        await using var client = Factory().Create(Device(), StandInFixture.Password);
        Assert.IsType<HikvisionNvrClient>(client);
        Assert.Throws<NotSupportedException>(() => Factory().Create(new NvrDevice { TransportKind = NvrTransportKind.Tcp8000 }, "x"));
        Assert.Throws<InvalidOperationException>(() => new NvrProviderFactory([new IsapiRtspProvider()]).Create(new NvrDevice { TransportKind = NvrTransportKind.Tcp8000 }, "x"));
    }

    [Fact]
    public async Task Connect_FillsTheDeviceAndAWrongPasswordLeavesItAuthFailed()
    {
        await using var client = Client();
        await client.ConnectAsync();
        Assert.Equal((ConnectionStatus.Online, "NVR-STANDIN", "STANDIN-NVR-0001", "V1.0.0", "Rejestrator zastępczy"),
            (client.Device.Status, client.Device.Model, client.Device.SerialNumber, client.Device.Firmware, client.Device.DisplayName));
        Assert.True(client.Device.Capabilities.Isapi);
        await using var wrong = new HikvisionNvrClient(Device(), "zle-haslo");
        await Assert.ThrowsAsync<HttpRequestException>(() => wrong.ProbeAsync());
        Assert.Equal(ConnectionStatus.AuthFailed, wrong.Device.Status);
    }

    [Fact]
    public async Task ListCameras_MergesStreamsNamesAndStatus()
    {
        await using var client = Client();
        var cameras = await client.ListCamerasAsync();
        Assert.Equal([1, 2, 3, 4], cameras.Select(c => c.ChannelNumber));
        Assert.Equal(["Kamera 1", "Kamera 2", "Kamera 3", "Kamera 4"], cameras.Select(c => c.Name));
        Assert.Equal([true, true, true, false], cameras.Select(c => c.Online));
        Assert.All(cameras, c => Assert.True(c.HasSubStream && c.SubStreamId == c.ChannelNumber * 100 + 2));
        Assert.Same(cameras, client.Device.Cameras);
        await using var gone = new HikvisionNvrClient(Device(StorageTests.FreePort()), "x");
        await Assert.ThrowsAsync<HttpRequestException>(() => gone.ListCamerasAsync());
    }

    [Fact]
    public async Task Search_FollowsPagesUntilTheLast()
    {
        await using var client = Client();
        var segments = await client.SearchAsync(Camera(1), Day.AddHours(8).AddMinutes(5), Day.AddHours(20));
        Assert.Equal(72, segments.Count);
        Assert.Equal(Day.AddHours(8).AddMinutes(5), segments[0].StartUtc);
        Assert.Equal(segments.OrderBy(s => s.StartUtc), segments);
        Assert.Contains("&endtime=", segments[0].PlaybackUri);
        Assert.Empty(await client.SearchAsync(Camera(4), Day, Day.AddHours(1)));
    }

    [Fact]
    public async Task Download_WritesTheMp4AndReportsProgress()
    {
        await using var client = Client();
        var segment = (await client.SearchAsync(Camera(2), Day.AddHours(1), Day.AddHours(1).AddSeconds(3)))[0];
        var file = new MemoryStream();
        long last = 0;
        await client.DownloadAsync(segment.PlaybackUri, file, new Progress<long>(n => last = Math.Max(last, n)));
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(file.ToArray(), 4, 4));
        await Task.Delay(100);
        Assert.Equal(file.Length, last);
    }

    [Fact]
    public async Task OpenLiveAndPlayback_BuildRtspUris()
    {
        await using var client = Client();
        var live = await client.OpenLiveAsync(Camera(2), StreamProfile.Sub, "p@ss");
        Assert.Equal((MediaTransport.Rtsp, "rtsp://admin:p%40ss@127.0.0.1:554/Streaming/Channels/202"), (live.Transport, live.MediaUri!.OriginalString));
        Assert.EndsWith("/Streaming/Channels/201", (await client.OpenLiveAsync(Camera(2), StreamProfile.Main, "p")).MediaUri!.AbsolutePath);
        var segment = new RecordingSegment { PlaybackUri = "rtsp://127.0.0.1:554/Streaming/tracks/201/?starttime=20240301T010000Z" };
        var playback = await client.OpenPlaybackAsync(segment, Day, Day.AddHours(1), StandInFixture.Password);
        Assert.Equal($"{StandInFixture.User}:{StandInFixture.Password}", playback.MediaUri!.UserInfo);
        Assert.Contains("starttime=20240301T010000Z", playback.MediaUri.Query);
        var synthesized = await client.OpenPlaybackAsync(new RecordingSegment { TrackId = "301" }, Day, Day.AddMinutes(1), StandInFixture.Password);
        Assert.Equal("/Streaming/tracks/301/?starttime=20240301T000000Z&endtime=20240301T000100Z", synthesized.MediaUri!.PathAndQuery);
    }

    [Fact]
    public async Task LiveOverHttp_FallsBackToSnapshots()
    {
        await using var client = Client();
        var output = new MemoryStream();
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.StreamLiveHttpAsync(Camera(1), StreamProfile.Sub, output, stop.Token));
        var text = System.Text.Encoding.Latin1.GetString(output.ToArray());
        Assert.StartsWith("--ffmpeg\r\nContent-Type: image/jpeg\r\n\r\n\xFF\xD8", text);
        Assert.True(client.Device.Capabilities.Pictures);
    }

    [Fact]
    public async Task LiveOverHttp_APreviewThatBreaksEndsWithoutFallingBack()
    {
        // Every answer is a 200 whose body stops halfway.
        var server = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); server.Start();
        var requests = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var peer = await server.AcceptTcpClientAsync(); requests++;
                var stream = peer.GetStream(); await stream.ReadAsync(new byte[4096]);
                await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2000\r\n\r\n"u8.ToArray()); await stream.WriteAsync(new byte[1000]);
            }
        });
        await using var client = new HikvisionNvrClient(Device(((IPEndPoint)server.LocalEndpoint).Port), "x");
        var output = new MemoryStream();
        await Assert.ThrowsAnyAsync<IOException>(() => client.StreamLiveHttpAsync(Camera(1), StreamProfile.Main, output));
        server.Stop();
        Assert.Equal((1, 1000L), (requests, output.Length));
    }

    [Fact]
    public async Task SearchEvents_FindsMotionAndSubscribeStreamsAlerts()
    {
        await using var client = Client();
        var events = await client.SearchEventsAsync(Camera(1), Day, Day.AddHours(1));
        Assert.Equal(6, events.Count);
        Assert.All(events, e => Assert.True(e.Historical && e.ChannelNumber == 1 && e.Type.Contains("motion")));
        Assert.Equal(Day.AddMinutes(2), events[0].OccurredUtc);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var live = new List<CctvEvent>();
        await foreach (var alert in client.SubscribeEventsAsync(stop.Token)) { live.Add(alert); if (live.Count == 2) break; }
        Assert.Equal([("VMD", 1), ("VMD", 2)], live.Select(e => (e.Type, e.ChannelNumber ?? 0)));
    }

    [Fact]
    public async Task Diagnose_ReportsReachableAndUnreachableDevices()
    {
        await using var client = Client();
        var report = await client.DiagnoseAsync();
        Assert.Equal((true, 200), (report.Reachable, report.HttpStatus));
        await using var gone = new HikvisionNvrClient(Device(StorageTests.FreePort()), "x");
        var down = await gone.DiagnoseAsync();
        Assert.False(down.Reachable);
        Assert.NotEmpty(down.Details);
    }

    [Fact]
    public void SearchResultParser_SkipsIncompleteItems()
    {
        var (status, segments) = SearchResultParser.Parse("""
            <CMSearchResult xmlns="http://www.isapi.org/ver20/XMLSchema"><responseStatusStrg>OK</responseStatusStrg><matchList>
            <searchMatchItem><trackID>101</trackID><timeSpan><startTime>2024-03-01T10:00:00Z</startTime><endTime>2024-03-01T10:10:00Z</endTime></timeSpan>
            <mediaSegmentDescriptor><playbackURI>rtsp://h/x?a=1&amp;b=2</playbackURI></mediaSegmentDescriptor></searchMatchItem>
            <searchMatchItem><trackID>101</trackID><timeSpan><startTime>2024-03-01T10:10:00Z</startTime></timeSpan><playbackURI>rtsp://h/y</playbackURI></searchMatchItem>
            </matchList></CMSearchResult>
            """);
        Assert.Equal("OK", status);
        Assert.Equal(("101", "rtsp://h/x?a=1&b=2"), (segments.Single().TrackId, segments[0].PlaybackUri));
        Assert.Throws<System.Xml.XmlException>(() => SearchResultParser.Parse("<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///etc/passwd'>]><x>&e;</x>"));
    }

    [Fact]
    public async Task LoopbackProxy_ServesARecordingAndRefusesUnknownIds()
    {
        using var proxy = new IsapiLoopbackProxy(Factory());
        await using var client = Client();
        var segment = (await client.SearchAsync(Camera(1), Day, Day.AddSeconds(2)))[0];
        var local = proxy.OpenPlayback(Device(), segment.PlaybackUri, StandInFixture.Password);
        using var http = new HttpClient();
        var bytes = await http.GetByteArrayAsync(local);
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
        var missing = await http.GetAsync(new Uri(local, "/" + Guid.NewGuid().ToString("N")));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
