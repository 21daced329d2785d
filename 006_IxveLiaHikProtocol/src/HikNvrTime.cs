/*
 * Wraps a device wall-clock time that HikPlaybackCodec writes into its fixed-size playback
 * request.
 */
using System.Buffers.Binary;

namespace IxveLia.HikProtocol;

public readonly record struct HikNvrTime
{
    public DateTime Value { get; }

    public HikNvrTime(DateTime value)
    {
        // Rejects Local or Utc kinds and sub-second ticks such as 12:00:00.5, because only whole
        // seconds of device time can be encoded.
        if (value.Kind != DateTimeKind.Unspecified || value.Ticks % TimeSpan.TicksPerSecond != 0)
            throw new ArgumentException("Explicit device wall clock with whole seconds and DateTimeKind.Unspecified required.");
        Value = value;
    }

    // Writes Hikvision's six unsigned 32-bit big-endian time fields.
    internal void Write(Span<byte> b)
    {
        // Each field takes 4 bytes, so the six fields fill 24 bytes and b must hold at least that
        // many.
        int[] fields =
        [
            Value.Year, Value.Month, Value.Day,
            Value.Hour, Value.Minute, Value.Second
        ];
        for (var i = 0; i < fields.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(b[(4 * i)..], (uint)fields[i]);
    }
}
