/*
 * Holds one recorder event. ChannelNumber is nullable, so an event need not belong to a channel,
 * and each instance generates its own Id.
 */
namespace IxveLia.CCTV.Core.Models;

public sealed class CctvEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DeviceId { get; set; }
    public int? ChannelNumber { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTimeOffset OccurredUtc { get; set; }
    public bool Historical { get; set; }
}
