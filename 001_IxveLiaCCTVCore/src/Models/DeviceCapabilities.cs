/*
 * Flags what a recorder supports, each false until set. Unknown returns a new all-false instance,
 * so no two callers share one mutable object through it.
 */
namespace IxveLia.CCTV.Core.Models;

public sealed class DeviceCapabilities
{
    public bool Isapi { get; set; }
    public bool DigestAuth { get; set; }
    public bool RecordingSearch { get; set; }
    public bool RecordingDownload { get; set; }
    public bool RtspPlayback { get; set; }
    public bool EventStream { get; set; }
    public bool InputProxyChannels { get; set; }
    public bool StreamingChannels { get; set; }
    public bool Pictures { get; set; }
    public string? Notes { get; set; }

    public static DeviceCapabilities Unknown() => new();
}
