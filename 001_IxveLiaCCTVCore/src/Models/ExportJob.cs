/*
 * Tracks one export request and its ExportJobStatus, which starts at Queued. Id and CreatedUtc are
 * set when the object is constructed, and IExportQueue takes the job together with its device and
 * camera.
 */
namespace IxveLia.CCTV.Core.Models;

public enum ExportJobStatus
{
    Queued,
    Searching,
    Downloading,
    Remuxing,
    Completed,
    Cancelled,
    Failed
}

public sealed class ExportJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string LocationName { get; set; } = string.Empty;
    public string CameraName { get; set; } = string.Empty;
    public Guid DeviceId { get; set; }
    public Guid CameraId { get; set; }
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public string DestinationFolder { get; set; } = string.Empty;
    public string? OutputPath { get; set; }
    public ExportJobStatus Status { get; set; } = ExportJobStatus.Queued;
    /// <summary>
    /// Progress, Error, OutputPath and MissingRanges keep their defaults until something updates
    /// them, and nothing in this class bounds Progress.
    /// </summary>
    public double Progress { get; set; }
    public string? Error { get; set; }
    public bool TranscodeRequired { get; set; }
    public string? MissingRanges { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string RequestedBy { get; set; } = string.Empty;
}
