// Stand-in recorder, ISAPI side: the HTTP answers HikvisionNvrClient asks for, on loopback, behind
// Basic authentication with the same user and password. Answers are computed from the request.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NvrStandIn;

public sealed partial class StandInRecorder
{
    HttpListener? _http;
    readonly ConcurrentDictionary<string, byte[]> _pictures = new();
    public int? HttpPort { get; private set; }

    void StartIsapi(IPAddress address, int port)
    {
        _http = new HttpListener();
        _http.Prefixes.Add($"http://{address}:{port}/");
        _http.Start();
        HttpPort = port;
        _work.Add(Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _http.GetContextAsync(); } catch (Exception) { break; }
                _ = Task.Run(async () => { try { await ServeHttpAsync(context); } catch (Exception) { } finally { try { context.Response.Close(); } catch (Exception) { } } });
            }
        }));
    }

    void StopIsapi() { try { _http?.Stop(); _http?.Close(); } catch (ObjectDisposedException) { } }

    async Task ServeHttpAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password));
        if (request.Headers["Authorization"] != expected)
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "Basic realm=\"NvrStandIn\"");
            return;
        }
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var body = request.HasEntityBody ? await new StreamReader(request.InputStream).ReadToEndAsync() : "";
        var stream = Regex.Match(path, @"^/ISAPI/Streaming/channels/(\d+)/(httpPreview|httppreview|picture)$", RegexOptions.IgnoreCase);
        switch (request.HttpMethod, path)
        {
            case ("GET", "/ISAPI/System/deviceInfo"):
                // The device information is the same fixed set of values on every request, whereas
                // a real recorder reports its own name, model, serial number and firmware.
                await XmlAsync(response, new XElement("DeviceInfo", new XElement("deviceName", "Rejestrator zastępczy"), new XElement("model", "NVR-STANDIN"),
                    new XElement("serialNumber", "STANDIN-NVR-0001"), new XElement("firmwareVersion", "V1.0.0"), new XElement("deviceType", "NVR")));
                break;
            case ("GET", "/ISAPI/Streaming/channels"):
                await XmlAsync(response, new XElement("StreamingChannelList", Enumerable.Range(1, ChannelCount).SelectMany(c => new[] { 1, 2 }.Select(s =>
                    new XElement("StreamingChannel", new XElement("id", c * 100 + s), new XElement("channelName", $"Kamera {c}"), new XElement("enabled", IsOnline(FirstChannel + c - 1) ? "true" : "false"))))));
                break;
            case ("GET", "/ISAPI/ContentMgmt/InputProxy/channels"):
                await XmlAsync(response, new XElement("InputProxyChannelList", Enumerable.Range(1, ChannelCount).Select(c =>
                    new XElement("InputProxyChannel", new XElement("id", c), new XElement("name", $"Kamera {c}"),
                        new XElement("sourceInputPortDescriptor", new XElement("ipAddress", "127.0.0.1"))))));
                break;
            case ("GET", "/ISAPI/ContentMgmt/InputProxy/channels/status"):
                await XmlAsync(response, new XElement("InputProxyChannelStatusList", Enumerable.Range(1, ChannelCount).Select(c =>
                    new XElement("InputProxyChannelStatus", new XElement("id", c), new XElement("online", IsOnline(FirstChannel + c - 1) ? "true" : "false")))));
                break;
            case ("POST", "/ISAPI/ContentMgmt/search"): await XmlAsync(response, Search(XDocument.Parse(body))); break;
            case ("POST", "/ISAPI/ContentMgmt/download"):
                var uri = XDocument.Parse(body).Descendants().First(e => e.Name.LocalName == "playbackURI").Value;
                var query = System.Web.HttpUtility.ParseQueryString(new Uri(uri).Query);
                var seconds = Math.Clamp((Compact(query["endtime"]!) - Compact(query["starttime"]!)).TotalSeconds, 1, 600);
                response.ContentType = "video/mp4";
                // The download is a test pattern encoded anew for each request, as long as the
                // playback URI's time span clamped to 1 through 600 seconds (a 20-minute span
                // gives 600 seconds), not recorded footage as a recorder sends.
                var mp4 = Ffmpeg.Run($"-f lavfi -i testsrc=size=320x240:rate={Fps} -t {seconds.ToString(CultureInfo.InvariantCulture)} -c:v libx264 -profile:v baseline -preset veryfast -pix_fmt yuv420p -movflags frag_keyframe+empty_moov -f mp4 pipe:1");
                await response.OutputStream.WriteAsync(mp4);
                break;
            case ("GET", _) when stream.Success && stream.Groups[2].Value == "picture":
                // Main streams (x01) are 320x240, sub streams 160x120.
                var size = int.Parse(stream.Groups[1].Value) % 100 == 1 ? "320x240" : "160x120";
                response.ContentType = "image/jpeg";
                // Snapshots are one test-pattern frame per size, encoded once and then reused,
                // instead of the camera's current picture that a recorder returns.
                await response.OutputStream.WriteAsync(_pictures.GetOrAdd(size, s => Ffmpeg.Run($"-f lavfi -i testsrc=size={s}:rate=1 -frames:v 1 -f image2pipe -c:v mjpeg pipe:1")));
                break;
            case ("GET", "/ISAPI/Event/notification/alertStream"): await AlertStreamAsync(response); break;
            default: response.StatusCode = 404; break;   // httpPreview included: this recorder has none
        }
    }

    static async Task XmlAsync(HttpListenerResponse response, XElement root)
    {
        response.ContentType = "application/xml; charset=UTF-8";
        var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root);
        await response.OutputStream.WriteAsync(bytes);
    }

    static DateTime Compact(string value) => DateTime.ParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>Recordings are 10-minute files of the track's channel; a motion metadata search finds
    /// one event two minutes into each file; other descriptors match nothing.</summary>
    XElement Search(XDocument request)
    {
        string Value(string name) => request.Descendants().First(e => e.Name.LocalName == name).Value;
        var track = int.Parse(Value("trackID"));
        var from = DateTime.Parse(Value("startTime"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        var to = DateTime.Parse(Value("endTime"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        var (max, position) = (int.Parse(Value("maxResults")), int.Parse(Value("searchResultPosition")));
        var metadata = request.Descendants().FirstOrDefault(e => e.Name.LocalName == "metadataDescriptor")?.Value;
        var files = new List<(DateTime Start, DateTime End)>();
        // Every online channel matches as if it had recorded the whole range without gaps, whereas
        // a real recorder lists only what it stored; a motion search here finds one event per
        // 10-minute block whatever the scene.
        if (IsOnline(FirstChannel + track / 100 - 1) && (metadata is null || metadata.Contains("motion")))
            foreach (var t in Blocks(from, to))
                files.Add(metadata is null ? (t < from ? from : t, t.AddMinutes(10) > to ? to : t.AddMinutes(10)) : (t.AddMinutes(2), t.AddMinutes(2)));
        files.RemoveAll(f => metadata is not null && (f.Start < from || f.Start >= to));
        var page = files.Skip(position).Take(max).ToList();
        var status = page.Count == 0 ? "NO MATCH" : position + page.Count < files.Count ? "MORE" : "OK";
        string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        string Short(DateTime t) => t.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        return new XElement("CMSearchResult", new XElement("responseStatus", "true"), new XElement("responseStatusStrg", status),
            new XElement("numOfMatches", page.Count), new XElement("matchList", page.Select(f => new XElement("searchMatchItem",
                new XElement("trackID", track),
                new XElement("timeSpan", new XElement("startTime", Iso(f.Start)), new XElement("endTime", Iso(f.End))),
                new XElement("mediaSegmentDescriptor", new XElement("contentType", "video"), new XElement("codecType", "H.264"),
                    new XElement("playbackURI", $"rtsp://127.0.0.1:554/Streaming/tracks/{track}/?starttime={Short(f.Start)}&endtime={Short(f.End)}&name=ch{track / 100:D2}_{Short(f.Start)}")),
                metadata is null ? null : new XElement("metadataMatches", new XElement("metadataDescriptor", metadata))))));
    }

    /// <summary>A multipart stream with a motion alert for each online channel in turn, twice a second.</summary>
    async Task AlertStreamAsync(HttpListenerResponse response)
    {
        response.ContentType = "multipart/mixed; boundary=boundary";
        response.SendChunked = true;
        var output = response.OutputStream;
        for (var i = 0; !_stop.IsCancellationRequested; i++)
        {
            var channel = i % (ChannelCount - 1) + 1;
            var xml = new XElement("EventNotificationAlert", new XElement("channelID", channel), new XElement("dateTime", DateTime.UtcNow.ToString("s") + "Z"),
                new XElement("eventType", "VMD"), new XElement("eventState", "active"), new XElement("eventDescription", "Motion alarm")).ToString();
            var part = Encoding.UTF8.GetBytes($"--boundary\r\nContent-Type: application/xml; charset=\"UTF-8\"\r\nContent-Length: {Encoding.UTF8.GetByteCount(xml)}\r\n\r\n{xml}\r\n");
            await output.WriteAsync(part, _stop.Token);
            await output.FlushAsync(_stop.Token);
            await Task.Delay(500, _stop.Token);
        }
    }
}
