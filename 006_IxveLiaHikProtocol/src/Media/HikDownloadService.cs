/*
 * Saves a recorder playback range to an MP4 file that has been checked. DownloadAsync reads media
 * units from a playback session and buffers them until the frame rate is known. It then streams
 * them into an ffmpeg process, which copies them into a temporary .part file. VerifyAsync reads
 * that file's size and duration through ffprobe, and only then is the part moved onto the
 * requested path. Progress reports carry the running byte count through the downloading, verifying
 * and completed phases.
 */
using System.Globalization;

namespace IxveLia.HikProtocol.Media;

/// <summary>
/// Phase is "downloading", "verifying" or "completed"; Completed is true only on the last report,
/// after the file is in place.
/// </summary>
public sealed record HikDownloadProgress(long BytesReceived, string Phase, bool Completed);
/// <summary>
/// Filled from ffprobe's width, height and format duration of the finished file.
/// </summary>
public sealed record HikDownloadResult(int Width, int Height, double DurationSeconds);

/// <summary>
/// Saves a recorded range as MP4: plays it back from the recorder, muxes it with ffmpeg while
/// reporting the bytes received, then checks the file with ffprobe. Only a verified file is left at
/// the path; anything else is removed.
/// </summary>
public sealed class HikDownloadService(HikNvrClient client, string ffmpeg, string ffprobe)
{
    public async Task<HikDownloadResult> DownloadAsync(int channel, HikNvrTime from, HikNvrTime to, string path,
        IProgress<HikDownloadProgress>? progress, CancellationToken ct = default)
    {
        // ffmpeg writes to path plus .part, so the target path only receives a file that passed
        // verification.
        var part = path + ".part";
        try
        {
            long received = 0;
            await using (var playback = await client.StartPlaybackAsync(channel, from, to, ct))
            {
                var units = playback.ReadMediaAsync(ct).GetAsyncEnumerator(ct);
                // The frame rate comes from the RTP clock of the first two pictures; raw H.264 has none.
                var buffered = new List<HikMediaUnit>();
                var pictures = new List<uint>();
                // Reads until two distinct picture timestamps are seen or the media ends; every
                // unit read is kept, so nothing is lost before ffmpeg starts.
                while (pictures.Count < 2 && await HikMediaTools.NextAsync(units))
                {
                    buffered.Add(units.Current);
                    if (HikMediaTools.IsPicture(units.Current) && !pictures.Contains(units.Current.RtpTimestamp)) pictures.Add(units.Current.RtpTimestamp);
                }
                // An empty playback throws before any ffmpeg process is started.
                if (buffered.Count == 0) throw new InvalidDataException("Rejestrator nie przesłał nagrania z tego przedziału.");
                // Two pictures give 90000 ticks per second divided by their RTP distance, e.g.
                // 3600 ticks apart yields 25; unchecked subtraction keeps a timestamp wrap
                // correct, the result is held to 1..120, and fewer than two pictures falls back to
                // 25.
                var rate = pictures.Count == 2 ? Math.Clamp(Math.Round(90_000.0 / unchecked(pictures[1] - pictures[0])), 1, 120) : 25;
                // The input format follows the first unit's codec; -c copy keeps the coded stream
                // unchanged, and stderr text collects in errors for the failure message.
                using var mux = HikMediaTools.StartProcess(ffmpeg, $"-y -f {HikMediaTools.Container(buffered[0].Codec)} -framerate {rate.ToString(CultureInfo.InvariantCulture)} -i pipe:0 -c copy -movflags +faststart -f mp4 \"{part}\"", out var errors);
                try
                {
                    var input = mux.StandardInput.BaseStream;
                    async Task WriteAsync(HikMediaUnit unit)
                    {
                        await input.WriteAsync(unit.Data, ct);
                        received += unit.Data.Length;
                        progress?.Report(new(received, "downloading", false));
                    }
                    // Buffered units go first, in the order read, then the rest of the playback is
                    // streamed.
                    foreach (var unit in buffered) await WriteAsync(unit);
                    while (await HikMediaTools.NextAsync(units)) await WriteAsync(units.Current);
                    // Closing stdin is ffmpeg's end of input; without it WaitForExitAsync would
                    // wait while ffmpeg still expects data.
                    input.Close();
                    await mux.WaitForExitAsync(ct);
                    if (mux.ExitCode != 0) throw new InvalidDataException("ffmpeg: " + errors.ToString().Trim());
                }
                finally { HikMediaTools.Kill(mux); await units.DisposeAsync(); }
            }
            progress?.Report(new(received, "verifying", false));
            // Verification runs on the part file after the playback session has been disposed.
            var result = await VerifyAsync(part, ct);
            // Overwrites any existing file at path.
            File.Move(part, path, true);
            progress?.Report(new(received, "completed", true));
            return result;
        }
        finally
        {
            // Runs on success too, but by then the part has been moved away; on failure or
            // cancellation the incomplete file is removed.
            if (File.Exists(part)) File.Delete(part);
        }
    }

    private async Task<HikDownloadResult> VerifyAsync(string file, CancellationToken ct)
    {
        // Asks for the first video stream's width and height and the container duration as plain
        // key=value lines; StartProcess redirects stdin, so it is closed at once.
        using var probe = HikMediaTools.StartProcess(ffprobe, $"-select_streams v:0 -show_entries stream=width,height:format=duration -of default=noprint_wrappers=1 \"{file}\"", out var errors);
        probe.StandardInput.Close();
        var text = await probe.StandardOutput.ReadToEndAsync(ct);
        await probe.WaitForExitAsync(ct);
        // Output such as width=1920, height=1080, duration=60.000000 becomes a dictionary; lines
        // without an equals sign are dropped.
        var values = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        // A nonzero exit, a missing or non-positive width, an unparsable height, or a missing or
        // non-positive duration fails the check and so the whole download.
        if (probe.ExitCode != 0 || !int.TryParse(values.GetValueOrDefault("width"), out var width) || width <= 0 ||
            !int.TryParse(values.GetValueOrDefault("height"), out var height) ||
            !double.TryParse(values.GetValueOrDefault("duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) || duration <= 0)
            throw new InvalidDataException("Plik MP4 nie przeszedł weryfikacji ffprobe. " + errors.ToString().Trim());
        return new(width, height, duration);
    }
}
