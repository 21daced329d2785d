using System.Buffers.Binary;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;

/// <summary>
/// RTP payload to NAL units for H.264 (single NAL, STAP-A, FU-A) and H.265 (single NAL,
/// aggregation packet, FU). Each returned unit starts with a four-byte Annex B start code when
/// annexB is set, so its NAL header is at index 4.
/// </summary>
internal sealed class HikNalDepacketizer : IDisposable
{
    private static readonly byte[] StartCode = [0, 0, 0, 1];
    private readonly HikMediaCodec _codec;
    private readonly bool _annexB;
    private MemoryStream? _fragment;

    internal HikNalDepacketizer(HikMediaCodec codec, bool annexB)
    {
        if (codec is not (HikMediaCodec.H264 or HikMediaCodec.H265)) throw new ArgumentOutOfRangeException(nameof(codec));
        _codec = codec;
        _annexB = annexB;
    }

    /// <summary>True while a fragmented NAL has started and not yet ended.</summary>
    internal bool HasPendingFragment => _fragment is not null;

    internal IReadOnlyList<byte[]> Push(HikRtpPacket packet)
    {
        var p = packet.Payload.AsSpan();
        var units = new List<byte[]>();
        var h264 = _codec == HikMediaCodec.H264;
        var headerLength = h264 ? 1 : 2;
        if (p.Length < headerLength) throw new InvalidDataException("RTP payload shorter than its NAL header.");
        var type = h264 ? p[0] & 0x1F : (p[0] >> 1) & 0x3F;
        if (h264 ? type is >= 1 and <= 23 : type < 48)
        {
            DropFragment();
            units.Add(Unit(p));
        }
        else if (h264 ? type == 24 : type == 48)
        {
            // Aggregation: 16-bit big-endian size before each NAL unit.
            DropFragment();
            for (var at = headerLength; at < p.Length;)
            {
                if (at + 2 > p.Length) throw new InvalidDataException("Truncated aggregation unit size.");
                int size = BinaryPrimitives.ReadUInt16BigEndian(p[at..]);
                at += 2;
                if (size == 0 || at + size > p.Length) throw new InvalidDataException("Aggregation unit exceeds packet.");
                units.Add(Unit(p.Slice(at, size)));
                at += size;
            }
        }
        else if (h264 ? type == 28 : type == 49)
        {
            if (p.Length <= headerLength + 1) throw new InvalidDataException("Truncated fragmentation unit.");
            var fu = p[headerLength];
            bool start = (fu & 0x80) != 0, end = (fu & 0x40) != 0;
            if (start)
            {
                DropFragment();
                _fragment = new MemoryStream();
                if (_annexB) _fragment.Write(StartCode);
                // The original NAL header is rebuilt from the indicator and the FU header.
                if (h264) _fragment.WriteByte((byte)((p[0] & 0xE0) | (fu & 0x1F)));
                else { _fragment.WriteByte((byte)((p[0] & 0x81) | ((fu & 0x3F) << 1))); _fragment.WriteByte(p[1]); }
            }
            // A continuation without its start belongs to a unit already lost; it is skipped.
            if (_fragment is null) return units;
            _fragment.Write(p[(headerLength + 1)..]);
            if (end)
            {
                units.Add(_fragment.ToArray());
                DropFragment();
            }
        }
        else throw new InvalidDataException($"Unsupported RTP NAL packetization type {type}.");
        return units;
    }

    /// <summary>Ends the stream; a fragment still open is incomplete and is discarded.</summary>
    internal void Complete() => DropFragment();

    private byte[] Unit(ReadOnlySpan<byte> nal)
    {
        var prefix = _annexB ? StartCode.Length : 0;
        var unit = new byte[prefix + nal.Length];
        if (_annexB) StartCode.CopyTo(unit, 0);
        nal.CopyTo(unit.AsSpan(prefix));
        return unit;
    }

    private void DropFragment()
    {
        if (_fragment is null) return;
        CryptographicOperations.ZeroMemory(_fragment.GetBuffer());
        _fragment.Dispose();
        _fragment = null;
    }

    public void Dispose() => DropFragment();
}
