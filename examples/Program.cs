// The libraries' example: run it against a recorder (or the stand-in, see README).
// Usage: LibraryExample HOST TCP_PORT HTTP_PORT USER PASSWORD CHANNEL FROM TO OUTPUT_FOLDER
//        FROM and TO are the recorder's wall clock, e.g. "2024-03-01 10:00:00".
using System.Globalization;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Hikvision.Providers;
using IxveLia.CCTV.Streaming;
using IxveLia.HikProtocol;
using IxveLia.HikProtocol.Media;

if (args.Length != 9)
{
    Console.Error.WriteLine("Usage: LibraryExample HOST TCP_PORT HTTP_PORT USER PASSWORD CHANNEL FROM TO OUTPUT_FOLDER");
    return 2;
}
var (host, port, httpPort, user, password, channel) = (args[0], int.Parse(args[1]), int.Parse(args[2]), args[3], args[4], int.Parse(args[5]));
DateTime Clock(string text) => DateTime.SpecifyKind(DateTime.Parse(text, CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
var (from, to) = (new HikNvrTime(Clock(args[6])), new HikNvrTime(Clock(args[7])));
var output = Directory.CreateDirectory(args[8]).FullName;

// TCP 8000: connect and list the channels.
await using var nvr = new HikNvrClient(new HikNvrOptions(host, user) { Port = port });
await nvr.ConnectAsync(password.AsMemory());
var channels = await nvr.GetChannelsAsync();
foreach (var c in channels) Console.WriteLine($"Channel {c.NvrChannel} (#{c.DisplayNumber}) {c.Name ?? "-"} online={c.Online}");

// Live: five frames of the channel as JPEG files.
await using (var live = await nvr.StartLiveViewAsync(channel))
{
    var saved = 0;
    await foreach (var jpeg in new HikFfmpegDecoder("ffmpeg", false).DecodeJpegAsync(live.ReadMediaAsync(), 640, 5))
    {
        await File.WriteAllBytesAsync(Path.Combine(output, $"live-{++saved}.jpg"), jpeg);
        if (saved == 5) break;
    }
    Console.WriteLine($"Saved {saved} live frames.");
}

// Recordings of the range, and the range as a checked MP4.
foreach (var r in await nvr.FindRecordingsAsync(channel, from, to)) Console.WriteLine($"Recording {r.DeviceFileName}: {r.SizeBytes} bytes");
var mp4 = Path.Combine(output, "range.mp4");
var result = await new HikDownloadService(nvr, "ffmpeg", "ffprobe").DownloadAsync(channel, from, to, mp4, null);
Console.WriteLine($"Saved {mp4}: {result.Width}x{result.Height}, {result.DurationSeconds:F1} s");

// A saved transmission (two seconds captured), replayed to JPEG files.
var capture = Path.Combine(output, "capture.bin");
await using (var session = await new HikAuthentication().LoginAsync(host, port, user, password.AsMemory()))
await using (var file = File.Create(capture))
    await (await new HikLiveViewService(session).OpenAsync(channel, HikStreamKind.Sub)).CaptureAsync(file, TimeSpan.FromSeconds(2));
await using (var file = File.OpenRead(capture))
{
    var replayed = 0;
    await foreach (var jpeg in new HikFfmpegDecoder("ffmpeg", false).DecodeJpegAsync(HikMediaTools.ReadReadyAsync(file), 640, 10))
        await File.WriteAllBytesAsync(Path.Combine(output, $"replay-{++replayed}.jpg"), jpeg);
    Console.WriteLine($"Replayed {capture} to {replayed} frames.");
}

// ISAPI over HTTP: cameras, recordings of the same camera, and one fetched through the loopback proxy.
var device = new NvrDevice { Host = host, HttpPort = httpPort, Username = user, TransportKind = NvrTransportKind.IsapiRtsp };
var factory = new NvrProviderFactory([new IsapiRtspProvider()]);
await using var isapi = factory.Create(device, password);
var cameras = await isapi.ListCamerasAsync();
foreach (var c in cameras) Console.WriteLine($"ISAPI camera {c.ChannelNumber} {c.Name} online={c.Online}");
var camera = cameras.First(c => c.ChannelNumber == channels.First(x => x.NvrChannel == channel).DisplayNumber);
var segments = await isapi.SearchAsync(camera, new DateTimeOffset(from.Value, TimeSpan.Zero), new DateTimeOffset(to.Value, TimeSpan.Zero));
Console.WriteLine($"ISAPI found {segments.Count} recordings.");
using var proxy = new IsapiLoopbackProxy(factory);
using var http = new HttpClient();
var fetched = Path.Combine(output, "isapi-recording.mp4");
var local = proxy.OpenPlayback(device, segments[0].PlaybackUri, password);
await File.WriteAllBytesAsync(fetched, await http.GetByteArrayAsync(local));
Console.WriteLine($"Fetched {fetched} through {local}.");
return 0;
