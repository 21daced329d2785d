/*
 * Decodes and re-encodes a 16-byte big-endian response header of four words, optionally followed
 * by an extension whose length comes from its own first byte. The top bit of the status word marks
 * an extension unless the word is all ones. TryParse reports incomplete, malformed or oversized
 * frames through HikHeaderError instead of throwing, and ToArray checks consistency before writing
 * the same layout back.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;

/// <summary>
/// Only the header format is decoded.
/// No status or extension value is interpreted as success or failure.
/// </summary>
public sealed record HikResponseHeader(
    uint TotalLength, uint Word04, uint RawStatus, uint Word0C,
    byte[] Extension)

{
    /// <summary>
    /// All ones is kept as is; otherwise the extension bit is masked off, e.g. 0x80000005 gives 5.
    /// </summary>
    public uint Status =>
        RawStatus == uint.MaxValue
            ? RawStatus
            : RawStatus & ~0x80000000U;

    public bool HasExtension =>
        (RawStatus & 0x80000000U) != 0 &&
        RawStatus != uint.MaxValue;

    public int HeaderLength =>
        16 + Extension.Length;

    /// <summary>
    /// Bytes after the header within the frame, e.g. a total of 100 with a 24-byte header leaves
    /// 76.
    /// </summary>
    public uint PayloadLength =>
        TotalLength - (uint)HeaderLength;

    /// <summary>
    /// Checks run in order: 16 bytes present, extension length byte present and nonzero, total at
    /// least the header length, total within maxFrameLength, then the full header present; only the
    /// last case fills header.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data,
        out HikResponseHeader? header,
        out HikHeaderError error,
        uint maxFrameLength = 4 * 1024 * 1024)
    {
        header = null;

        if (data.Length < 16)
        {
            error = HikHeaderError.NeedMoreData;
            return false;
        }

        var total = BinaryPrimitives.ReadUInt32BigEndian(data);
        var rawStatus = BinaryPrimitives.ReadUInt32BigEndian(data[8..]);

        var hasExt = (rawStatus & 0x80000000U) != 0
                     && rawStatus != uint.MaxValue;

        var headerLength = 16;

        if (hasExt)
        {
            if (data.Length < 16 + 1)
            {
                error = HikHeaderError.NeedMoreData;
                return false;
            }

            if (data[16] == 0)
            {
                error = HikHeaderError.InvalidLength;
                return false;
            }

            // The length byte counts itself, so a value of 8 gives a 24-byte header whose
            // extension starts with 8, as ToArray requires.
            headerLength += data[16];
        }

        if (total < headerLength)
        {
            error = HikHeaderError.InvalidLength;
            return false;
        }

        if (total > maxFrameLength)
        {
            error = HikHeaderError.FrameTooLarge;
            return false;
        }

        if (data.Length < headerLength)
        {
            error = HikHeaderError.NeedMoreData;
            return false;
        }

        header = new(
            total,
            BinaryPrimitives.ReadUInt32BigEndian(data[4..]),
            rawStatus,
            BinaryPrimitives.ReadUInt32BigEndian(data[12..]),
            data.Slice(
                16,
                headerLength - 16).ToArray());

        error = HikHeaderError.None;
        return true;
    }

    public byte[] ToArray()
    {
        // An extension must exist exactly when the status bit says so, and its first byte must
        // equal its own length.
        if (HasExtension &&
            (Extension.Length < 1 ||
             Extension.Length > 255 ||
             Extension[0] != Extension.Length) ||
            !HasExtension && Extension.Length != 0)
        {
            throw new InvalidDataException(
                "Inconsistent response extension.");
        }

        if (TotalLength < HeaderLength)
        {
            throw new InvalidDataException(
                "Total length is smaller than header.");
        }

        var r = new byte[HeaderLength];

        BinaryPrimitives.WriteUInt32BigEndian(r, TotalLength);
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(4), Word04);
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(8), RawStatus);
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(12), Word0C);
        Extension.CopyTo(r, 16);

        return r;
    }
}
