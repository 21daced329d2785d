using System.Runtime.CompilerServices;

namespace IxveLia.HikProtocol.Media;

/// <summary>A decoded archive frame: consecutive index, time from the first frame by the RTP clock, JPEG.</summary>
public sealed record HikDecodedFrame(long Index, TimeSpan Timestamp, byte[] Jpeg);

public sealed class HikPlaybackDecoder(string ffmpeg)
{
    public async IAsyncEnumerable<HikDecodedFrame> DecodeAsync(IAsyncEnumerable<HikMediaUnit> units, int width,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        long index = 0;
        uint? first = null;
        await foreach (var (jpeg, timestamp) in HikMediaTools.DecodeToJpegAsync(ffmpeg, "", units, width, ct))
        {
            first ??= timestamp;
            yield return new HikDecodedFrame(index++, TimeSpan.FromSeconds(unchecked(timestamp - first.Value) / 90_000.0), jpeg);
        }
    }
}

/// <summary>The last capacity decoded frames by index, for stepping back and forward.</summary>
public sealed class HikFrameHistory(int capacity)
{
    private readonly SortedList<long, HikDecodedFrame> _frames = new();

    public long? FirstIndex => _frames.Count > 0 ? _frames.Keys[0] : null;
    public long? LastIndex => _frames.Count > 0 ? _frames.Keys[^1] : null;

    public void Add(HikDecodedFrame frame)
    {
        _frames[frame.Index] = frame;
        while (_frames.Count > capacity) _frames.RemoveAt(0);
    }

    public bool TryGet(long index, out HikDecodedFrame frame) => _frames.TryGetValue(index, out frame!);

    public void Clear() => _frames.Clear();
}
