using System.Buffers.Binary;
using IxveLia.HikProtocol;

namespace IxveLia.Tests;

[Collection("recorder")]
public class ProtocolTests(StandInFixture nvr)
{
    static HikNvrTime Time(int hour, int minute, int second = 0) => new(new DateTime(2024, 3, 1, hour, minute, second));

    [Fact]
    public async Task Connect_AcceptsThePasswordAndRefusesAWrongOne()
    {
        await using var client = await nvr.ConnectAsync();
        Assert.True(client.IsConnected);
        Assert.Equal("STANDIN-NVR-0001", client.GetDeviceInfo().SerialNumber);
        await using var wrong = new HikNvrClient(new HikNvrOptions("127.0.0.1", StandInFixture.User) { Port = nvr.Recorder.Port });
        await Assert.ThrowsAsync<HikAuthenticationException>(() => wrong.ConnectAsync("zle-haslo".AsMemory()));
    }

    [Fact]
    public async Task Channels_ComeWithNamesAndTheInactiveSlotKeepsItsStatus()
    {
        await using var client = await nvr.ConnectAsync();
        var channels = await client.GetChannelsAsync();
        Assert.Equal([33, 34, 35, 36], channels.Select(c => c.NvrChannel));
        Assert.Equal([1, 2, 3, 4], channels.Select(c => c.DisplayNumber));
        Assert.Equal(["Kamera 1", "Kamera 2", "Kamera 3", null], channels.Select(c => c.Name));
        Assert.Equal([true, true, true, false], channels.Select(c => c.Online));
        Assert.Equal(7u, channels[3].NameDeviceStatus);
    }

    [Fact]
    public async Task Live_YieldsParameterSetsAndKeyframeFirstThenFramesAndAudio()
    {
        await using var client = await nvr.ConnectAsync();
        var audio = new List<HikAudioFrame>();
        await using var live = await client.StartLiveViewAsync(33, HikStreamKind.Sub);
        var units = new List<HikMediaUnit>();
        await foreach (var unit in live.ReadMediaAsync(new HikStreamingOptions { Audio = audio.Add }))
            if (units.Count < 12) units.Add(unit); else break;
        Assert.Equal([7, 8], units.Take(2).Select(u => u.Data.Span[4] & 0x1F));
        Assert.True(units.First(u => (u.Data.Span[4] & 0x1F) is 1 or 5).KeyFrame);
        Assert.Contains(units, u => (u.Data.Span[4] & 0x1F) == 1);
        Assert.NotEmpty(audio);
        Assert.All(audio, a => Assert.Equal(("G.711 μ-law", 8000, 320), (a.Codec, a.SampleRate, a.Pcm16.Length)));
    }

    [Fact]
    public async Task Capture_WritesThePacketsOfTheRequestedDuration()
    {
        await using var session = await new HikAuthentication().LoginAsync("127.0.0.1", nvr.Recorder.Port, StandInFixture.User, StandInFixture.Password.AsMemory());
        var stream = await new HikLiveViewService(session).OpenAsync(34, HikStreamKind.Main);
        using var file = new MemoryStream();
        var result = await stream.CaptureAsync(file, TimeSpan.FromSeconds(1));
        Assert.True(result.Packets > 10);
        Assert.Equal(file.Length, result.BytesWritten);
        Assert.Equal(0x24, file.ToArray()[0]);
    }

    [Fact]
    public async Task FindRecordings_ListsFilesComputedFromTheRange()
    {
        await using var client = await nvr.ConnectAsync();
        var files = await client.FindRecordingsAsync(33, Time(10, 5), Time(14, 5));
        Assert.Equal(25, files.Count);
        Assert.Equal("ch33_20240301100500", files[0].DeviceFileName);
        Assert.Equal(300u, files[0].EndWireSeconds - files[0].StartWireSeconds);
        Assert.Empty(await client.FindRecordingsAsync(36, Time(10, 5), Time(14, 5)));
    }

    [Fact]
    public async Task Playback_PausesResumesSeeksAndDeliversMedia()
    {
        await using var client = await nvr.ConnectAsync();
        var playback = await client.StartPlaybackAsync(33, Time(10, 0), Time(10, 0, 30));
        await playback.SeekAsync(Time(10, 0, 10));
        var count = 0;
        var units = new List<HikMediaUnit>();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var reader = Task.Run(async () =>
        {
            await foreach (var unit in playback.ReadMediaAsync(stop.Token)) { lock (units) units.Add(unit); Interlocked.Increment(ref count); }
        });
        while (Volatile.Read(ref count) < 5) await Task.Delay(50);
        await playback.PauseAsync();
        await Task.Delay(400);
        var paused = Volatile.Read(ref count);
        await Task.Delay(600);
        Assert.Equal(paused, Volatile.Read(ref count));
        await playback.ResumeAsync();
        while (Volatile.Read(ref count) <= paused) await Task.Delay(50);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reader);
        Assert.Equal([7, 8, 5, 1], units.Take(4).Select(u => u.Data.Span[4] & 0x1F));
    }

    [Fact]
    public async Task Dispose_LogsOut()
    {
        var before = nvr.Recorder.Logouts;
        var client = await nvr.ConnectAsync();
        await client.DisposeAsync();
        Assert.Equal(before + 1, nvr.Recorder.Logouts);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task StreamCap_WaitsForAndGetsBackASlot()
    {
        await using var client = await nvr.ConnectAsync(streams: 1);
        var first = await client.StartLiveViewAsync(33);
        var second = client.StartLiveViewAsync(34);
        await Task.Delay(300);
        Assert.False(second.IsCompleted);
        await first.DisposeAsync();
        await using var opened = await second.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Throws<ArgumentOutOfRangeException>(() => new HikNvrClient(new HikNvrOptions("h", "u") { MaximumConcurrentStreams = 17 }));
    }

    [Fact]
    public async Task FirstGroup_IsReadWithTheV40Configuration()
    {
        await using var session = await new HikAuthentication().LoginAsync("127.0.0.1", nvr.Recorder.Port, StandInFixture.User, StandInFixture.Password.AsMemory());
        var group = await new HikChannelService(session).GetFirstGroupAsync();
        Assert.Equal(("V40", 1u, 4), (group.Variant, group.GroupCount, group.Channels.Count));
        Assert.All(group.Channels, c => Assert.Null(c.Name));
    }

    static HikChannel Channel(int nvr, int display, bool? online) => new(nvr, display, null, "Digital", online, null, null, null, null, null);

    [Fact]
    public void SelectForLive_TakesOneUniqueOnlineChannel()
    {
        IReadOnlyList<HikChannel> list = [Channel(34, 2, true), Channel(33, 1, false), Channel(35, 3, null), Channel(36, 3, true)];
        Assert.Equal(34, HikChannelService.SelectForLive(list, null).NvrChannel);
        Assert.Equal(34, HikChannelService.SelectForLive(list, 2).NvrChannel);
        Assert.Throws<InvalidDataException>(() => HikChannelService.SelectForLive(list, 1));
        Assert.Throws<InvalidDataException>(() => HikChannelService.SelectForLive(list, 3));
        Assert.Throws<InvalidDataException>(() => HikChannelService.SelectForLive([Channel(34, 2, true), Channel(34, 5, true)], 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => HikChannelService.SelectForLive(list, 0));
    }

    static byte[] Record(uint type, params byte[] payload)
    {
        var b = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)b.Length);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), type);
        payload.CopyTo(b, 8);
        return b;
    }

    [Fact]
    public async Task ArchiveReader_CopiesProgramStreamAndRejectsBadArchives()
    {
        var output = new MemoryStream();
        var written = await HikArchiveReader.ExtractProgramStreamAsync(new MemoryStream([.. Record(20, 1, 2), .. Record(7, 9), .. Record(20, 3), .. Record(21)]), output);
        Assert.Equal(3, written);
        Assert.Equal(new byte[] { 1, 2, 3 }, output.ToArray());
        await Assert.ThrowsAsync<IOException>(() => HikArchiveReader.ExtractProgramStreamAsync(new MemoryStream(Record(32)), new MemoryStream()));
        await Assert.ThrowsAsync<InvalidDataException>(() => HikArchiveReader.ExtractProgramStreamAsync(new MemoryStream(Record(21)), new MemoryStream()));
        await Assert.ThrowsAsync<InvalidDataException>(() => HikArchiveReader.ReadAsync(new MemoryStream([0, 0, 0, 4, 0, 0, 0, 20])));
    }

    [Fact]
    public void LoginRequestHeader_ValidatesCommandVersionAndLength()
    {
        var header = new byte[36];
        BinaryPrimitives.WriteUInt32BigEndian(header, 100);
        header[4] = 90;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), 0x10000);
        Assert.True(HikLoginRequestHeader.TryParse(header, out var parsed, out _));
        Assert.Equal((36, 64u), (parsed!.HeaderLength, parsed.PayloadLength));
        Assert.Equal(136u, parsed.WithPayloadLength(100).TotalLength);
        Assert.Throws<ArgumentOutOfRangeException>(() => parsed.WithCommand(0x30000));
        Assert.False(HikLoginRequestHeader.TryParse(header.AsSpan(0, 20), out _, out var error)); Assert.Equal(HikHeaderError.NeedMoreData, error);
        var bad = (byte[])header.Clone(); bad[4] = 1;
        HikLoginRequestHeader.TryParse(bad, out _, out error); Assert.Equal(HikHeaderError.UnsupportedVersion, error);
        bad = (byte[])header.Clone(); bad[15] = 1;
        HikLoginRequestHeader.TryParse(bad, out _, out error); Assert.Equal(HikHeaderError.UnsupportedCommand, error);
        bad = (byte[])header.Clone(); BinaryPrimitives.WriteUInt32BigEndian(bad, 20);
        HikLoginRequestHeader.TryParse(bad, out _, out error); Assert.Equal(HikHeaderError.InvalidLength, error);
        HikLoginRequestHeader.TryParse(header, out _, out error, maxFrameLength: 50); Assert.Equal(HikHeaderError.FrameTooLarge, error);
    }

    [Fact]
    public void ResponseHeader_ReadsExtensionAndRoundTrips()
    {
        var data = new byte[] { 0, 0, 0, 30, 0, 0, 0, 5, 0x80, 0, 0, 1, 0, 0, 0, 9, 4, 7, 7, 7 };
        Assert.True(HikResponseHeader.TryParse(data, out var header, out _));
        Assert.Equal((1u, 20, 10u, true), (header!.Status, header.HeaderLength, header.PayloadLength, header.HasExtension));
        Assert.Equal(data, header.ToArray());
        Assert.False(HikResponseHeader.TryParse(data.AsSpan(0, 18), out _, out var error)); Assert.Equal(HikHeaderError.NeedMoreData, error);
        data[16] = 0;
        HikResponseHeader.TryParse(data, out _, out error); Assert.Equal(HikHeaderError.InvalidLength, error);
        Assert.Throws<InvalidDataException>(() => new HikResponseHeader(30, 0, 1, 0, [1]).ToArray());
        Assert.Equal(uint.MaxValue, new HikResponseHeader(16, 0, uint.MaxValue, 0, []).Status);
    }

    sealed class Trickle(int chunks) : Stream
    {
        int _left = chunks;
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_left-- <= 0) { await Task.Delay(Timeout.Infinite, ct); }
            buffer.Span[..Math.Min(3000, buffer.Length)].Fill(1);
            return Math.Min(3000, buffer.Length);
        }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => 0; public override long Position { get; set; }
        public override void Flush() { } public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => 0; public override void SetLength(long v) { } public override void Write(byte[] b, int o, int c) { }
    }

    [Fact]
    public async Task ReadOpaque_StopsAtTheByteBudgetOrTheTimeout()
    {
        var limited = await HikTransportObservation.ReadOpaqueAsync(new Trickle(10), TimeSpan.FromSeconds(5), 5000);
        Assert.Equal([3000, 2000], limited.Select(c => c.Length));
        var timed = await HikTransportObservation.ReadOpaqueAsync(new Trickle(2), TimeSpan.FromMilliseconds(200), 100_000);
        Assert.Equal(2, timed.Count);
        using var cancel = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => HikTransportObservation.ReadOpaqueAsync(new Trickle(0), TimeSpan.FromSeconds(5), 10, cancel.Token));
    }
}
