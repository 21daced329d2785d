/*
 * Builds the Live View start request, checks its 48-byte acknowledgement and reads framed live
 * packets from a stream. A packet read takes a fixed 4-byte prefix, validates it, then fills the
 * rest of the advertised length, reporting each chunk's byte count to an optional callback.
 */
using System.Buffers.Binary;

namespace IxveLia.HikProtocol;

internal static class HikLiveCodec {
    /// <summary>
    /// Returns 12 bytes: the channel as a big-endian uint at 0, the stream kind at 4, bytes 8-10
    /// zero and byte 11 set to 1, so channel 3 starts with 00 00 00 03.
    /// </summary>
    internal static byte[] Start(int nvrChannel, HikStreamKind stream) {
        if (nvrChannel < 1) throw new ArgumentOutOfRangeException(nameof(nvrChannel));
        if (stream is not (HikStreamKind.Main or HikStreamKind.Sub))
            throw new ArgumentOutOfRangeException(nameof(stream));
        var request = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(request, (uint)nvrChannel);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), (uint)stream);
        request[11] = 1;
        return request;
    }

    internal static int Ack(ReadOnlySpan<byte> payload) {
        if (payload.Length != 48)
            throw new InvalidDataException("Unsupported Live View acknowledgement length.");
        // The first four bytes are read big-endian and capped at 40, so 100 yields 40 while 16
        // stays 16.
        return (int)Math.Min(40u,
            BinaryPrimitives.ReadUInt32BigEndian(payload));
    }

    static async Task ReadExact(Stream stream, Memory<byte> target, CancellationToken ct, Action<int>? onRead) {
        while (!target.IsEmpty) {
            int value = await stream.ReadAsync(target, ct);
            if (value == 0) throw new EndOfStreamException("Live link ended before a complete packet.");
            target = target[value..];
            onRead?.Invoke(value);
        }
    }

    internal static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken ct, Action<int>? onRead = null) {
        var prefix = new byte[4];
        await ReadExact(stream, prefix, ct, onRead);
        // The little-endian length counts the whole packet including this prefix. At least 16 is
        // needed so the marker at bytes 12-15 exists, and the 16-bit field caps a packet at 65535
        // bytes.
        int length = BinaryPrimitives.ReadUInt16LittleEndian(prefix.AsSpan(2));
        if ((prefix[0] is not 0x03 and not 0x24) ||
            prefix[1] is not (0x00 or 0x02 or 0x04) ||
            length < 16)
            throw new InvalidDataException("Unsupported live packet framing.");
        var packet = new byte[length];
        prefix.CopyTo(packet, 0);
        await ReadExact(stream, packet.AsMemory(4), ct, onRead);
        if (!packet.AsSpan(12, 4).SequenceEqual(new byte[] { 0x55, 0x66, 0x77, 0x88 }) &&
            !packet.AsSpan(12, 4).SequenceEqual(new byte[] { 0x11, 0x22, 0x33, 0x44 }))
            throw new InvalidDataException("Unsupported live packet synchronization marker.");
        return packet;
    }
}
