using IxveLia.HikProtocol;
using IxveLia.HikProtocol.Media;

namespace IxveLia.Tests;

[Collection("recorder")]
public class MediaTests(StandInFixture nvr)
{
    static HikNvrTime Time(int second) => new(new DateTime(2024, 3, 1, 10, 0, second));

    internal static int JpegWidth(byte[] jpeg)
    {
        Assert.Equal((0xFF, 0xD8), (jpeg[0], jpeg[1]));
        Assert.Equal((0xFF, 0xD9), (jpeg[^2], jpeg[^1]));
        for (var i = 2; i + 8 < jpeg.Length; i++)
            if (jpeg[i] == 0xFF && jpeg[i + 1] is 0xC0 or 0xC1) return jpeg[i + 7] << 8 | jpeg[i + 8];
        throw new InvalidDataException("No frame header.");
    }

    [Fact]
    public async Task LiveChannel_DecodesToJpegFrames()
    {
        await using var client = await nvr.ConnectAsync();
        await using var live = await client.StartLiveViewAsync(33);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var frames = new List<byte[]>();
        await foreach (var jpeg in new HikFfmpegDecoder("ffmpeg", false).DecodeJpegAsync(live.ReadMediaAsync(null, stop.Token), 160, 10, stop.Token))
            if (frames.Count < 3) frames.Add(jpeg); else break;
        Assert.All(frames, f => Assert.Equal(160, JpegWidth(f)));
    }

    [Fact]
    public async Task Playback_DecodesEveryFrameWithItsTime()
    {
        await using var client = await nvr.ConnectAsync();
        var playback = await client.StartPlaybackAsync(33, Time(0), Time(2));
        var frames = new List<HikDecodedFrame>();
        await foreach (var frame in new HikPlaybackDecoder("ffmpeg").DecodeAsync(playback.ReadMediaAsync(), 320)) frames.Add(frame);
        Assert.Equal(Enumerable.Range(0, 20).Select(i => (long)i), frames.Select(f => f.Index));
        Assert.Equal(Enumerable.Range(0, 20).Select(i => i / 10.0), frames.Select(f => Math.Round(f.Timestamp.TotalSeconds, 3)));
        Assert.Equal(320, JpegWidth(frames[^1].Jpeg));
    }

    [Fact]
    public void FrameHistory_StepsByIndexAndKeepsTheLastFrames()
    {
        var history = new HikFrameHistory(3);
        Assert.Null(history.FirstIndex);
        for (var i = 0; i < 5; i++) history.Add(new HikDecodedFrame(i, TimeSpan.FromSeconds(i), [(byte)i]));
        Assert.Equal((2L, 4L), (history.FirstIndex!.Value, history.LastIndex!.Value));
        Assert.False(history.TryGet(1, out _));
        Assert.True(history.TryGet(3, out var frame));
        Assert.Equal(3, frame.Jpeg[0]);
        history.Clear();
        Assert.Null(history.LastIndex);
    }

    [Fact]
    public async Task SavedCapture_ReplaysToJpegFrames()
    {
        await using var session = await new HikAuthentication().LoginAsync("127.0.0.1", nvr.Recorder.Port, StandInFixture.User, StandInFixture.Password.AsMemory());
        var stream = await new HikLiveViewService(session).OpenAsync(35, HikStreamKind.Sub);
        var file = new MemoryStream();
        await stream.CaptureAsync(file, TimeSpan.FromSeconds(1.5));
        file.Position = 0;
        var units = new List<HikMediaUnit>();
        await foreach (var unit in HikMediaTools.ReadReadyAsync(file)) units.Add(unit);
        Assert.Equal([7, 8, 5], units.Take(3).Select(u => u.Data.Span[4] & 0x1F));
        file.Position = 0;
        var frames = 0;
        await foreach (var jpeg in new HikFfmpegDecoder("ffmpeg", false).DecodeJpegAsync(HikMediaTools.ReadReadyAsync(file), 320, 10)) frames++;
        Assert.Equal(units.Count(HikMediaTools.IsPicture), frames);
    }

    [Fact]
    public async Task Download_SavesAnMp4ThatFfprobeVerifies()
    {
        await using var client = await nvr.ConnectAsync();
        var path = Path.Combine(Directory.CreateTempSubdirectory("cctv-mp4-").FullName, "nagranie.mp4");
        var reports = new List<HikDownloadProgress>();
        var result = await new HikDownloadService(client, "ffmpeg", "ffprobe").DownloadAsync(33, Time(0), Time(2), path, new SyncProgress(reports.Add));
        Assert.Equal((320, 240), (result.Width, result.Height));
        Assert.InRange(result.DurationSeconds, 1.8, 2.2);
        Assert.True(File.Exists(path));
        Assert.False(File.Exists(path + ".part"));
        Assert.Contains(reports, r => r.Phase == "downloading" && r.BytesReceived > 0);
        Assert.Equal(["verifying", "completed"], reports.Skip(reports.Count - 2).Select(r => r.Phase));
        Assert.True(reports[^1].Completed);
    }

    [Fact]
    public async Task Download_CancelledLeavesNoFile()
    {
        await using var client = await nvr.ConnectAsync();
        var path = Path.Combine(Directory.CreateTempSubdirectory("cctv-mp4-").FullName, "nagranie.mp4");
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(700));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new HikDownloadService(client, "ffmpeg", "ffprobe").DownloadAsync(33, Time(0), Time(20), path, null, cancel.Token));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    sealed class SyncProgress(Action<HikDownloadProgress> report) : IProgress<HikDownloadProgress>
    {
        public void Report(HikDownloadProgress value) => report(value);
    }
}
