/*
 * Immutable capture outcome: bytes written and received, packet count, format, system header
 * length, elapsed milliseconds, completion label and whether a partial transport tail was dropped.
 */
using System.Buffers.Binary;

namespace IxveLia.HikProtocol;

public sealed record HikCaptureResult(long BytesWritten, long Packets, string Format, int SystemHeaderLength,
    long BytesReceived = 0, double DurationMilliseconds = 0, string Completion = "duration-reached",
    bool DiscardedPartialTransportTail = false) {
    /// <summary>Number of accepted transport units; this is data packets.</summary>
    public long TransportPackets => Packets;
    public IReadOnlyList<string> HeaderFormats { get; init; } = Array.Empty<string>();
}
