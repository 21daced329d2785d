// Stand-in recorder: a plain replacement for a Hikvision-compatible NVR, which this machine lacks. It
// speaks the TCP 8000 protocol as IxveLia.HikProtocol expects it (login, channels, names, live,
// heartbeat, recording search, playback by time, logout) on loopback, checks the password it was
// started with, and sends H.264 that ffmpeg makes from a test pattern plus G.711 audio, as RTP.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace NvrStandIn;

public sealed partial class StandInRecorder : IAsyncDisposable
{
    /// <summary>Digital channels start at NVR number 33 (display 1..4); the last one is an inactive slot.</summary>
    public const int FirstChannel = 33, ChannelCount = 4, Fps = 10;
    const uint Ssrc = 0x55667788, ModernProtocol = 50339996;
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly string _user, _password;
    readonly ConcurrentDictionary<uint, bool> _sessions = new();
    readonly List<Task> _work = [];
    int _logouts;

    public int Port { get; }
    /// <summary>How many sessions were closed with the logout command.</summary>
    public int Logouts => Volatile.Read(ref _logouts);
    public static bool IsOnline(int channel) => channel >= FirstChannel && channel < FirstChannel + ChannelCount - 1;

    StandInRecorder(IPAddress address, int port, string user, string password, int? httpPort)
    {
        _user = user; _password = password;
        _listener = new TcpListener(address, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _work.Add(AcceptAsync());
        if (httpPort is { } http) StartIsapi(address, http);
    }

    /// <summary>Starts on a loopback address; port 0 picks a free port.</summary>
    public static StandInRecorder Start(string host, int port, string user, string password, int? httpPort = null)
    {
        var address = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host);
        if (!IPAddress.IsLoopback(address)) throw new ArgumentException("The stand-in recorder listens on loopback only.");
        return new StandInRecorder(address, port, user, password, httpPort);
    }

    async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { break; }
            _ = Task.Run(async () => { using (client) try { await ServeAsync(client.GetStream()); } catch (Exception) { } });
        }
    }

    static async Task<(uint Command, byte[] Header, byte[] Payload)> ReadFrameAsync(Stream s, CancellationToken ct)
    {
        var head = new byte[16];
        await s.ReadExactlyAsync(head, ct);
        var total = BinaryPrimitives.ReadUInt32BigEndian(head);
        var command = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(12));
        // Login headers are 36 bytes (52 for IPv6), command headers 32 (48 for IPv6).
        var headerLength = command == 0x10000 ? (head[5] == 1 ? 52 : 36) : (head[5] == 1 ? 48 : 32);
        if (total < headerLength || total > 1 << 20) throw new InvalidDataException("Bad request length.");
        var header = new byte[headerLength];
        head.CopyTo(header, 0);
        await s.ReadExactlyAsync(header.AsMemory(16), ct);
        var payload = new byte[total - headerLength];
        await s.ReadExactlyAsync(payload, ct);
        return (command, header, payload);
    }

    static async Task ReplyAsync(Stream s, uint status, ReadOnlyMemory<byte> payload, uint word04 = 0, uint word0C = 0)
    {
        var header = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(16 + payload.Length));
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), word04);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), status);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), word0C);
        await s.WriteAsync(header);
        await s.WriteAsync(payload);
    }

    async Task ServeAsync(NetworkStream s)
    {
        var ct = _stop.Token;
        var (command, header, payload) = await ReadFrameAsync(s, ct);
        if (command == 0x10000) { await LoginAsync(s, payload, ct); return; }
        var session = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20));
        // A command outside a logged-in session is refused with status 0x1E.
        if (!_sessions.ContainsKey(session)) { await ReplyAsync(s, 0x1E, Array.Empty<byte>()); return; }
        var channel = payload.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32BigEndian(payload) : 0;
        switch (command)
        {
            case 0x110154: await ReplyAsync(s, 1, ChannelConfiguration()); break;
            case 0x110010:
                // The inactive slot has no readable name, as a real recorder reports it.
                if (!IsOnline(channel)) await ReplyAsync(s, 7, Array.Empty<byte>());
                else await ReplyAsync(s, 1, ChannelName(channel));
                break;
            case 0x10100:
                _sessions.TryRemove(session, out _); Interlocked.Increment(ref _logouts);
                await ReplyAsync(s, 1, Array.Empty<byte>());
                break;
            case 0x30000:
                if (!IsOnline(channel)) { await ReplyAsync(s, 0x11, Array.Empty<byte>()); break; }
                await ReplyAsync(s, 1, new byte[48]);
                await StreamLiveAsync(s, ct);
                break;
            case 0x111040: await SearchAsync(s, payload); break;
            case 0x30102: await PlaybackAsync(s, payload, ct); break;
            default: await ReplyAsync(s, 0x17, Array.Empty<byte>()); break;
        }
    }

    async Task LoginAsync(NetworkStream s, byte[] probe, CancellationToken ct)
    {
        var zero = Array.IndexOf(probe, (byte)0, 0, 48);
        var user = Encoding.ASCII.GetString(probe, 0, zero < 0 ? 48 : zero);
        using var clientKey = RSA.Create();
        clientKey.ImportRSAPublicKey(probe.AsSpan(48), out _);
        var secret = Encoding.ASCII.GetBytes(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        await ReplyAsync(s, 99, clientKey.Encrypt(secret, RSAEncryptionPadding.Pkcs1), word04: (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue), word0C: 0x0300209C);
        var (_, _, proof) = await ReadFrameAsync(s, ct);
        var password = Encoding.ASCII.GetBytes(_password);
        var expected = new byte[48];
        HMACMD5.HashData(secret, Encoding.ASCII.GetBytes(_user)).CopyTo(expected, 0);
        HMACMD5.HashData(secret, password.AsSpan(0, Math.Min(32, password.Length))).CopyTo(expected, 32);
        if (user != _user || !CryptographicOperations.FixedTimeEquals(proof, expected))
        {
            await ReplyAsync(s, 2, Array.Empty<byte>(), word0C: ModernProtocol);
            return;
        }
        var session = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        _sessions[session] = true;
        var info = new byte[96];
        BinaryPrimitives.WriteUInt32BigEndian(info, session);
        Encoding.ASCII.GetBytes("STANDIN-NVR-0001").CopyTo(info, 4);
        info[52] = 200; // protocol byte: V40 channel configuration
        info[54] = 1;   // first analog channel number (no analog channels)
        await ReplyAsync(s, 1, info, word0C: ModernProtocol);
        // The client closes this link when it sends its first command.
        try { while (await s.ReadAsync(new byte[256], ct) > 0) { } } catch (Exception) { }
    }

    static byte[] ChannelConfiguration()
    {
        var b = new byte[27_696];
        BinaryPrimitives.WriteUInt32BigEndian(b, 27_696);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), 1);              // groups
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(12), ChannelCount); // digital channels
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(16), FirstChannel);
        for (var slot = 0; slot < ChannelCount; slot++)
        {
            var record = b.AsSpan(11_292 + slot * 256, 256);
            var online = IsOnline(FirstChannel + slot);
            record[4] = (byte)(online ? 1 : 0);
            record[6] = (byte)(online ? slot + 1 : 0); // remote channel on the camera side
        }
        return b;
    }

    static byte[] ChannelName(int channel)
    {
        var b = new byte[1_968];
        BinaryPrimitives.WriteUInt32BigEndian(b, 1_968);
        Encoding.UTF8.GetBytes($"Kamera {channel - FirstChannel + 1}").CopyTo(b, 4);
        return b;
    }

    static DateTime ReadTime(byte[] b, int at)
    {
        int F(int i) => (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at + 4 * i));
        return new DateTime(F(0), F(1), F(2), F(3), F(4), F(5), DateTimeKind.Unspecified);
    }

    /// <summary>Recordings are 10-minute files covering the asked range, cut to it.</summary>
    async Task SearchAsync(NetworkStream s, byte[] request)
    {
        var channel = (int)BinaryPrimitives.ReadUInt32BigEndian(request);
        var (from, to) = (ReadTime(request, 36), ReadTime(request, 60));
        await ReplyAsync(s, 1, Array.Empty<byte>());
        var files = new List<(DateTime Start, DateTime End)>();
        if (IsOnline(channel))
            files.AddRange(Blocks(from, to).Take(4000).Select(t => (t < from ? from : t, t.AddMinutes(10) > to ? to : t.AddMinutes(10))));
        foreach (var batch in files.Chunk(16))
        {
            var payload = new byte[4 + 80 * batch.Length];
            BinaryPrimitives.WriteUInt32BigEndian(payload, (uint)batch.Length);
            for (var i = 0; i < batch.Length; i++)
            {
                var e = payload.AsSpan(4 + 80 * i, 80);
                Encoding.ASCII.GetBytes($"ch{channel:D2}_{batch[i].Start:yyyyMMddHHmmss}").CopyTo(e);
                BinaryPrimitives.WriteUInt32BigEndian(e[32..], (uint)new DateTimeOffset(batch[i].Start, TimeSpan.Zero).ToUnixTimeSeconds());
                BinaryPrimitives.WriteUInt32BigEndian(e[36..], (uint)new DateTimeOffset(batch[i].End, TimeSpan.Zero).ToUnixTimeSeconds());
                BinaryPrimitives.WriteUInt32BigEndian(e[40..], (uint)((batch[i].End - batch[i].Start).TotalSeconds * 40_000));
            }
            await WriteArchiveRecordAsync(s, 27, payload);
        }
        await WriteArchiveRecordAsync(s, 26, Array.Empty<byte>());
    }

    /// <summary>Starts of the 10-minute recording files that overlap the range.</summary>
    static IEnumerable<DateTime> Blocks(DateTime from, DateTime to)
    {
        for (var t = from.Date.AddMinutes(Math.Floor(from.TimeOfDay.TotalMinutes / 10) * 10); t < to; t = t.AddMinutes(10)) yield return t;
    }

    static async Task WriteArchiveRecordAsync(Stream s, uint type, byte[] payload)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)(8 + payload.Length));
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(4), type);
        await s.WriteAsync(head);
        await s.WriteAsync(payload);
    }

    /// <summary>Live runs until the client goes; heartbeats (0x30006) are read and ignored.</summary>
    async Task StreamLiveAsync(NetworkStream s, CancellationToken ct)
    {
        using var gone = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var controls = ReadControlsAsync(s, _ => { }, gone);
        var media = new RtpSender(s);
        // Live video is the same two-second clip looped, with a 440 Hz tone as sound, not camera
        // pictures and sound as a recorder streams them.
        try { for (var frame = 0; ; frame++) { await media.SendFrameAsync(frame, gone.Token); await Task.Delay(1000 / Fps, gone.Token); } }
        catch (Exception) when (gone.IsCancellationRequested) { }
        await controls;
    }

    /// <summary>Playback waits for start (0x30103), then sends the range in real time; 0x30107 pauses,
    /// 0x30108 resumes, 0x30104 stops, 0x30109 keeps alive. The link closes at the end of the range.</summary>
    async Task PlaybackAsync(NetworkStream s, byte[] request, CancellationToken ct)
    {
        var (from, to) = (ReadTime(request, 4), ReadTime(request, 28));
        await ReplyAsync(s, 1, request.AsMemory(0, 32));
        using var gone = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var started = new TaskCompletionSource();
        var paused = false;
        var controls = ReadControlsAsync(s, command =>
        {
            if (command == 0x30103) started.TrySetResult();
            else if (command == 0x30107) paused = true;
            else if (command == 0x30108) paused = false;
            else if (command == 0x30104) gone.Cancel();
        }, gone);
        var media = new RtpSender(s);
        try
        {
            await started.Task.WaitAsync(TimeSpan.FromSeconds(10), gone.Token);
            // Playback also sends the looped clip, for the range's length at 10 frames a second (a
            // 60-second range gives 600 frames), instead of the footage recorded in that range.
            var frames = (int)((to - from).TotalSeconds * Fps);
            for (var frame = 0; frame < frames;)
            {
                if (!paused) await media.SendFrameAsync(frame++, gone.Token);
                await Task.Delay(1000 / Fps, gone.Token);
            }
        }
        catch (Exception) when (gone.IsCancellationRequested) { }
        gone.Cancel();
        await controls;
    }

    static async Task ReadControlsAsync(Stream s, Action<uint> onCommand, CancellationTokenSource gone)
    {
        try { while (true) onCommand((await ReadFrameAsync(s, gone.Token)).Command); }
        catch (Exception) { }
        finally { try { gone.Cancel(); } catch (ObjectDisposedException) { } }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        StopIsapi();
        await Task.WhenAll(_work);
    }
}

/// <summary>RTP over the interleaved link: video (H.264, single NAL and FU-A) on link channel 0,
/// G.711 mu-law audio (payload type 0) on link channel 2, both with SSRC 0x55667788.</summary>
sealed class RtpSender(Stream s)
{
    const int MaxPayload = 1200;
    ushort _videoSequence = (ushort)Random.Shared.Next(), _audioSequence;
    uint _audioTimestamp, _audioPhase;

    public async Task SendFrameAsync(int frame, CancellationToken ct)
    {
        var clip = TestClip.Frames;
        var units = clip[frame % clip.Count];
        var timestamp = (uint)(frame * (90_000 / StandInRecorder.Fps));
        for (var u = 0; u < units.Length; u++)
        {
            var nal = units[u];
            var last = u == units.Length - 1;
            if (nal.Length <= MaxPayload) { await SendAsync(0, 96, last, _videoSequence++, timestamp, nal, ct); continue; }
            for (var at = 1; at < nal.Length; at += MaxPayload)
            {
                var size = Math.Min(MaxPayload, nal.Length - at);
                var end = at + size >= nal.Length;
                var fu = new byte[2 + size];
                fu[0] = (byte)((nal[0] & 0xE0) | 28);
                fu[1] = (byte)((at == 1 ? 0x80 : 0) | (end ? 0x40 : 0) | (nal[0] & 0x1F));
                nal.AsSpan(at, size).CopyTo(fu.AsSpan(2));
                await SendAsync(0, 96, last && end, _videoSequence++, timestamp, fu, ct);
            }
        }
        // 100 ms of a 440 Hz tone in five 20 ms packets.
        for (var p = 0; p < 1000 / StandInRecorder.Fps / 20; p++)
        {
            var audio = new byte[160];
            for (var i = 0; i < audio.Length; i++, _audioPhase++)
                audio[i] = MuLaw((short)(8000 * Math.Sin(2 * Math.PI * 440 * _audioPhase / 8000)));
            await SendAsync(2, 0, false, _audioSequence++, _audioTimestamp, audio, ct);
            _audioTimestamp += 160;
        }
    }

    async Task SendAsync(byte channel, byte payloadType, bool marker, ushort sequence, uint timestamp, byte[] payload, CancellationToken ct)
    {
        var packet = new byte[16 + payload.Length];
        packet[0] = 0x24; packet[1] = channel;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[4] = 0x80; packet[5] = (byte)((marker ? 0x80 : 0) | payloadType);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(6), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), 0x55667788);
        payload.CopyTo(packet, 16);
        await s.WriteAsync(packet, ct);
    }

    /// <summary>G.711 mu-law: bias 0x84, segment from the highest set bit, bits inverted.</summary>
    static byte MuLaw(short sample)
    {
        int sign = sample < 0 ? 0x80 : 0, magnitude = Math.Min(Math.Abs((int)sample), 32635) + 0x84, segment = 7;
        while (segment > 0 && (magnitude & (0x4000 >> (7 - segment))) == 0) segment--;
        return (byte)~(sign | (segment << 4) | ((magnitude >> (segment + 3)) & 0x0F));
    }
}

/// <summary>Two seconds of a test pattern that ffmpeg encodes once per process: H.264 baseline,
/// 320x240, 10 fps, a key frame every second; each frame is its NAL units without start codes.</summary>
static class TestClip
{
    static readonly Lazy<IReadOnlyList<byte[][]>> Clip = new(Encode);
    public static IReadOnlyList<byte[][]> Frames => Clip.Value;

    static IReadOnlyList<byte[][]> Encode()
    {
        var data = Ffmpeg.Run("-f lavfi -i testsrc=size=320x240:rate=10 -frames:v 20 -c:v libx264 -profile:v baseline -preset veryfast -threads 1 -g 10 -keyint_min 10 -sc_threshold 0 -bf 0 -pix_fmt yuv420p -f h264 pipe:1");
        var frames = new List<byte[][]>();
        var pending = new List<byte[]>();
        foreach (var nal in SplitAnnexB(data))
        {
            pending.Add(nal);
            // One slice per picture: a slice NAL (1 or 5) closes the frame.
            if ((nal[0] & 0x1F) is 1 or 5) { frames.Add([.. pending]); pending.Clear(); }
        }
        return frames;
    }

    static IEnumerable<byte[]> SplitAnnexB(byte[] d)
    {
        var starts = new List<(int At, int Prefix)>();
        for (var i = 0; i + 2 < d.Length; i++)
            if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1) { starts.Add((i + 3, i > 0 && d[i - 1] == 0 ? 4 : 3)); i += 2; }
        for (var k = 0; k < starts.Count; k++)
        {
            var end = k + 1 < starts.Count ? starts[k + 1].At - starts[k + 1].Prefix : d.Length;
            yield return d[starts[k].At..end];
        }
    }
}

static class Ffmpeg
{
    /// <summary>Runs Debian's ffmpeg and returns what it writes to standard output.</summary>
    public static byte[] Run(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error " + arguments)
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        using var output = new MemoryStream();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + error.Result);
        return output.ToArray();
    }
}
