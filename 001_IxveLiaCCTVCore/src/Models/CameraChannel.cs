/*
 * Describes one camera input of a recorder; HasSubStream defaults to true, and LiveViewPolicy
 * falls back to the main profile when it is false.
 */
namespace IxveLia.CCTV.Core.Models;

public sealed class CameraChannel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DeviceId { get; set; }
    public int ChannelNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public int MainStreamId { get; set; }
    public int SubStreamId { get; set; }
    public int RecordingTrackId { get; set; }
    public bool HasSubStream { get; set; } = true;
    public bool Online { get; set; }
    public string? SourceIp { get; set; }
}
