using System.Runtime.CompilerServices;

namespace IxveLia.HikProtocol.Media;

/// <summary>Live JPEG frames through ffmpeg, at most framesPerSecond by the stream's own RTP clock.</summary>
public sealed class HikFfmpegDecoder(string ffmpeg, bool hardwareAcceleration)
{
    public async IAsyncEnumerable<byte[]> DecodeJpegAsync(IAsyncEnumerable<HikMediaUnit> units, int width, int framesPerSecond,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (framesPerSecond < 1) throw new ArgumentOutOfRangeException(nameof(framesPerSecond));
        var spacing = 90_000u / (uint)framesPerSecond;
        uint? shown = null;
        await foreach (var (jpeg, timestamp) in HikMediaTools.DecodeToJpegAsync(ffmpeg, hardwareAcceleration ? "-hwaccel auto" : "", units, width, ct))
        {
            // Every picture is decoded (later ones depend on it); only the shown ones are thinned out.
            if (shown is { } last && unchecked(timestamp - last) < spacing) continue;
            shown = timestamp;
            yield return jpeg;
        }
    }
}
