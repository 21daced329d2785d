using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace IxveLia.HikProtocol.Media;

public static class HikMediaTools
{
    /// <summary>
    /// Reads a saved transmission (the packets HikLiveStream.CaptureAsync writes) and yields the media
    /// units ready to decode: parameter sets and a key frame first. The end of the file ends it.
    /// </summary>
    public static IAsyncEnumerable<HikMediaUnit> ReadReadyAsync(Stream capture, CancellationToken ct = default) =>
        HikElementaryStream.DecodeAsync(ReadPacketsAsync(capture, ct), ct);

    private static async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadPacketsAsync(Stream capture, [EnumeratorCancellation] CancellationToken ct)
    {
        while (true)
        {
            var read = 0;
            byte[]? packet = null;
            // A clean end falls between packets; a packet cut short is still an error.
            try { packet = await HikLiveCodec.ReadPacketAsync(capture, ct, n => read += n); }
            catch (EndOfStreamException) when (read == 0) { }
            if (packet is null) yield break;
            yield return packet;
        }
    }

    /// <summary>
    /// Feeds Annex B units to ffmpeg and yields each JPEG it writes with the RTP time of the picture
    /// it came from (output follows input order). The recorder ends a playback range by closing the
    /// link, so the end of the link ends the input.
    /// </summary>
    internal static async IAsyncEnumerable<(byte[] Jpeg, uint RtpTimestamp)> DecodeToJpegAsync(string ffmpeg, string options,
        IAsyncEnumerable<HikMediaUnit> units, int width, [EnumeratorCancellation] CancellationToken ct)
    {
        if (width < 16) throw new ArgumentOutOfRangeException(nameof(width));
        await using var source = units.GetAsyncEnumerator(ct);
        // The first unit names the codec, and so the input format.
        if (!await NextAsync(source)) yield break;
        using var process = StartProcess(ffmpeg, $"{options} -flags low_delay -probesize 32 -analyzeduration 0 -f {Container(source.Current.Codec)} -i pipe:0 -vf scale={width}:-2 -f image2pipe -c:v mjpeg -q:v 4 pipe:1", out var stderr);
        var pictures = new System.Collections.Concurrent.ConcurrentQueue<uint>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var writer = FeedAsync();
        try
        {
            var output = process.StandardOutput.BaseStream;
            var frame = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int n, previous = -1;
            while ((n = await output.ReadAsync(buffer, ct)) > 0)
                for (var i = 0; i < n; i++)
                {
                    frame.WriteByte(buffer[i]);
                    // JPEG data never holds FF D9 before its end marker, so the marker ends a picture.
                    if (previous == 0xFF && buffer[i] == 0xD9)
                    {
                        pictures.TryDequeue(out var timestamp);
                        yield return (frame.ToArray(), timestamp);
                        frame.SetLength(0);
                        previous = -1;
                        continue;
                    }
                    previous = buffer[i];
                }
            await writer;
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0) throw new InvalidDataException("ffmpeg: " + stderr.ToString().Trim());
        }
        finally
        {
            stop.Cancel();
            Kill(process);
            try { await writer; } catch (Exception) { }
        }

        async Task FeedAsync()
        {
            var input = process.StandardInput.BaseStream;
            uint? last = null;
            try
            {
                do
                {
                    var unit = source.Current;
                    if (IsPicture(unit) && unit.RtpTimestamp != last) { pictures.Enqueue(unit.RtpTimestamp); last = unit.RtpTimestamp; }
                    await input.WriteAsync(unit.Data, stop.Token);
                    await input.FlushAsync(stop.Token);
                }
                while (await NextAsync(source));
            }
            finally { try { input.Close(); } catch (IOException) { } }
        }
    }

    /// <summary>The recorder ends a playback range by closing the link; that is the end of the media.</summary>
    internal static async Task<bool> NextAsync(IAsyncEnumerator<HikMediaUnit> units)
    {
        try { return await units.MoveNextAsync(); }
        catch (EndOfStreamException) { return false; }
    }

    internal static string Container(HikMediaCodec codec) => codec switch
    {
        HikMediaCodec.H264 => "h264",
        HikMediaCodec.H265 => "hevc",
        _ => "mpeg"
    };

    /// <summary>True for a coded picture (slice) NAL, whose RTP time marks a frame.</summary>
    internal static bool IsPicture(HikMediaUnit unit)
    {
        var d = unit.Data.Span;
        if (d.Length < 5) return false;
        return unit.Codec == HikMediaCodec.H264 ? (d[4] & 0x1F) is >= 1 and <= 5 : ((d[4] >> 1) & 0x3F) < 32;
    }

    internal static Process StartProcess(string program, string arguments, out StringBuilder stderr)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(program, "-hide_banner -loglevel error " + arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false }
        };
        var errors = stderr = new StringBuilder();
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) if (errors.Length < 4096) errors.AppendLine(e.Data); };
        process.Start();
        process.BeginErrorReadLine();
        return process;
    }

    internal static void Kill(Process process)
    {
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
    }
}
