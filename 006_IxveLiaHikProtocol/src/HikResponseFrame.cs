/*
 * Reads one control response from a stream: a 16-byte prefix, an optional extension that counts
 * its own length byte, then the payload whose length the parsed header reports. The total length
 * is bounded before any larger buffer is allocated, HikResponseHeader.TryParse validates the
 * header, and a payload read that fails is zeroed before the exception propagates.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;

/// <summary>
/// One complete, validated control response with its payload.
/// </summary>
public sealed record HikResponseFrame(HikResponseHeader Header, byte[] Payload);

public static class HikFrameReader {
    /// <summary>
    /// Loops until the buffer is full, treats a zero-byte read as the peer closing, and traces each
    /// chunk under the phase name.
    /// </summary>
    static async Task ReadExactAsync(Stream stream, Memory<byte> target, string phase, Action<string, int>? trace, CancellationToken ct) {
        while (!target.IsEmpty) {
            int read = await stream.ReadAsync(target, ct);
            if (read == 0) throw new EndOfStreamException("Peer closed before a complete response.");
            target = target[read..];
            trace?.Invoke(phase, read);
        }
    }

    /// <summary>
    /// Reads one response using only bounded protocol headers and the
    /// advertised payload length. Payload allocation occurs only after both
    /// headers have been fully received and validated.
    /// </summary>
    public static async Task<HikResponseFrame> ReadResponseAsync(Stream stream,
        uint maxFrameLength = 4_194_304, CancellationToken ct = default,
        Action<string, int>? trace = null, Action<uint, int, uint>? onHeader = null) {
        var prefix = new byte[16];
        await ReadExactAsync(stream, prefix, "receive.header", trace, ct);
        uint total = BinaryPrimitives.ReadUInt32BigEndian(prefix);
        // Total is the big-endian word at offset 0; the default cap of 4,194,304 bytes is 4 MiB.
        if (total < 16 || total > maxFrameLength || total > int.MaxValue)
            throw new InvalidDataException("Response length exceeds allowed bounds.");
        uint marker = BinaryPrimitives.ReadUInt32BigEndian(prefix.AsSpan(8));
        byte[] header = prefix;
        // A marker at offset 8 with the top bit set, unless it is all ones, signals an extension
        // whose length byte includes itself. Extension 5 gives a 21-byte header, reads 4 more
        // bytes into offsets 17-20, and needs a total of at least 21.
        if ((marker & 0x80000000u) != 0 && marker != uint.MaxValue) {
            if (total < 17) throw new InvalidDataException("Missing extension length.");
            var length = new byte[1];
            await ReadExactAsync(stream, length, "receive.extension", trace, ct);
            int extension = length[0];
            if (extension == 0 || total < 16 + (uint)extension)
                throw new InvalidDataException("Invalid extension length.");
            header = new byte[16 + extension];
            prefix.CopyTo(header, 0);
            header[16] = length[0];
            await ReadExactAsync(stream, header.AsMemory(17, extension - 1), "receive.extension", trace, ct);
        }
        if (!HikResponseHeader.TryParse(header, out var parsedHeader, out var error, maxFrameLength))
            throw new InvalidDataException(error.ToString());
        // Reports status, header length and payload length before the payload buffer is allocated
        // or read.
        onHeader?.Invoke(parsedHeader.Status, parsedHeader.HeaderLength, parsedHeader.PayloadLength);
        var payload = new byte[(int)parsedHeader.PayloadLength];
        try {
            await ReadExactAsync(stream, payload, "receive.payload", trace, ct);
        } catch {
            CryptographicOperations.ZeroMemory(payload);
            throw;
        }
        return new HikResponseFrame(parsedHeader, payload);
    }
}
