/*
 * Holds one audit log record: an identifier, a UTC time, the acting user's login, an action and
 * its details.
 */
namespace IxveLia.CCTV.Core.Models;

public sealed class AuditEntry
{
    public long Id { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public string UserLogin { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
