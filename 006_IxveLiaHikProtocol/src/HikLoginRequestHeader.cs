/*
 * Reads, checks and rebuilds a login request header stored as big-endian bytes, with the total
 * length at offset 0, version at 4, address layout flag at 5 and command at 12. TryParse validates
 * a buffer and copies only the header bytes, 36 or 52 of them depending on the layout. Instances
 * are never changed; the With methods return edited copies.
 */
using System.Buffers.Binary;

namespace IxveLia.HikProtocol;

public sealed class HikLoginRequestHeader
{
    private readonly byte[] _bytes;

    private HikLoginRequestHeader(byte[] bytes)
    {
        _bytes = bytes;
    }

    public uint TotalLength => BinaryPrimitives.ReadUInt32BigEndian(_bytes);
    public uint Command => BinaryPrimitives.ReadUInt32BigEndian(_bytes.AsSpan(12));
    public byte WireVersion => _bytes[4];
    public bool ExtendedAddressLayout => _bytes[5] == 1;
    public int HeaderLength => _bytes.Length;
    /// <summary>
    /// TryParse rejects totals below the header length, so a parsed header gives, for example,
    /// total 100 minus header 36 = 64.
    /// </summary>
    public uint PayloadLength => TotalLength - (uint)HeaderLength;

    public byte[] ToArray() => (byte[])_bytes.Clone();

    /// <summary>
    /// Span.CopyTo throws if destination is shorter than HeaderLength.
    /// </summary>
    public void Write(Span<byte> destination) => _bytes.CopyTo(destination);

    public HikLoginRequestHeader WithPayloadLength(uint length)
    {
        // checked makes an overflowing total throw OverflowException instead of wrapping.
        var total = checked(length + (uint)HeaderLength);
        var bytes = ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(bytes, total);
        return new HikLoginRequestHeader(bytes);
    }

    public HikLoginRequestHeader WithCommand(uint command)
    {
        // Accepts the same two commands that TryParse allows.
        if (command is not (0x10000u or 0x10010u)) throw new ArgumentOutOfRangeException(nameof(command));
        var bytes = ToArray(); BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(12), command); return new HikLoginRequestHeader(bytes);
    }
    public static bool TryParse(ReadOnlySpan<byte> data, out HikLoginRequestHeader? header, out HikHeaderError error, uint maxFrameLength = 4194304u)
    {
        header = null;

        // Sixteen bytes are enough to read the command at offsets 12 to 15.
        if (data.Length < 16)
        {
            error = HikHeaderError.NeedMoreData;
            return false;
        }

        var command = BinaryPrimitives.ReadUInt32BigEndian(data[12..]);
        if (command is not (0x10000u or 0x10010u))
        {
            error = HikHeaderError.UnsupportedCommand;
            return false;
        }

        if (data[4] is not 90 and not 99)
        {
            error = HikHeaderError.UnsupportedVersion;
            return false;
        }

        if (data[5] > 1)
        {
            error = HikHeaderError.UnsupportedAddressLayout;
            return false;
        }

        // Layout 0 gives a 36-byte header and layout 1 a 52-byte header.
        var minimumLength = data[5] == 0
            ? 36
            : 52;

        var total = BinaryPrimitives.ReadUInt32BigEndian(data);
        if (total < minimumLength)
        {
            error = HikHeaderError.InvalidLength;
            return false;
        }

        if (total > maxFrameLength)
        {
            error = HikHeaderError.FrameTooLarge;
            return false;
        }

        // Length checks run before this, so a bad frame is rejected from its first 16 bytes
        // without waiting for the whole header.
        if (data.Length < minimumLength)
        {
            error = HikHeaderError.NeedMoreData;
            return false;
        }

        header = new HikLoginRequestHeader(data[..minimumLength].ToArray());
        error = HikHeaderError.None;
        return true;
    }
}
