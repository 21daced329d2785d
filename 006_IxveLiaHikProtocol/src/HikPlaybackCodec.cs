/*
 * Builds the 64-byte playback start request: channel at offset 0, start time at 4–27, end time at
 * 28–51, and the remaining bytes left zero.
 */
using System.Buffers.Binary;

namespace IxveLia.HikProtocol;

internal static class HikPlaybackCodec
{
    // Encodes official InputProxyChanNum=channel and uncorrected local NVR times.
    internal static byte[] Start(int channel, HikNvrTime from, HikNvrTime to)
    {
        if (channel <= 0) throw new ArgumentOutOfRangeException(nameof(channel));
        // Equal start and end times are rejected as well.
        if (to.Value <= from.Value) throw new ArgumentException("End must follow start.");
        var b = new byte[64];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)channel);
        from.Write(b.AsSpan(4));
        to.Write(b.AsSpan(28));
        return b;
    }
}
