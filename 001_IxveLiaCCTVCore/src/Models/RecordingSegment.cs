/*
 * One recorded span on a track. PlaybackUri keeps the URI as text, the form that
 * PlaybackUri.WithWindow takes to add a time window.
 */
namespace IxveLia.CCTV.Core.Models;

public sealed class RecordingSegment
{
    public string TrackId { get; set; } = string.Empty;
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public string PlaybackUri { get; set; } = string.Empty;
    public string? Codec { get; set; }
    public string? ContentType { get; set; }
    public long? SizeBytes { get; set; }
    public string? RecordType { get; set; }
}
