/*
 * Playback takes two steps: SearchAsync lists recorded segments for a camera and UTC window, then
 * OpenPlaybackAsync opens one segment for a sub-window using the device password.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Core.Abstractions;

public interface IRecordingPlaybackService
{
    Task<IReadOnlyList<RecordingSegment>> SearchAsync(
        CameraChannel camera,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        CancellationToken ct = default);

    Task<PlaybackOpenResult> OpenPlaybackAsync(
        RecordingSegment segment,
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        string password,
        CancellationToken ct = default);
}
