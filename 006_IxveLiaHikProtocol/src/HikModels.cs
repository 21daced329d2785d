/*
 * Parses one interleaved RTP frame into a packet record by skipping a four-byte prefix, walking
 * the header to find payload bounds and copying the payload; two records carry media inspection
 * and extraction counts.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxveLia.HikProtocol;

internal sealed record HikRtpPacket(byte Channel, byte PayloadType, ushort Sequence, uint Timestamp, uint Source, bool Marker, byte[] Payload)
{
    internal static HikRtpPacket Parse(ReadOnlySpan<byte> frame)
    {
        // Four-byte interleaved prefix plus the fixed twelve-byte RTP header.
        if (frame.Length < 16) throw new InvalidDataException("Short interleaved/RTP packet.");
        var r = frame[4..];
        if (r[0] >> 6 != 2) throw new InvalidDataException("RTP version is not 2; proprietary media framing requires further research.");
        // c is the payload start: twelve plus four per CSRC, so two CSRCs give 20.
        int c = 12 + 4 * (r[0] & 0x0f), n = r.Length;
        if (c > n) throw new InvalidDataException("Truncated RTP CSRC list.");
        if ((r[0] & 0x10) != 0)
        {
            if (c + 4 > n) throw new InvalidDataException("Truncated RTP extension.");
            ushort extWords = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(r[(c + 2)..]);
            // Adds four header bytes plus four per extension word; c of 20 with 3 words becomes
            // 36.
            c = checked(c + 4 + 4 * extWords);
            if (c > n) throw new InvalidDataException("RTP extension exceeds packet.");
        }
        if ((r[0] & 0x20) != 0)
        {
            int pad = r[^1];
            // The last byte gives the padding length, which must be nonzero and fit after the
            // header.
            if (pad == 0 || pad > n - c) throw new InvalidDataException("Invalid RTP padding.");
            n -= pad;
        }
        if (n < c) throw new InvalidDataException("RTP payload bounds are invalid.");
        return new(frame[1], (byte)(r[1] & 0x7f), System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(r[2..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(r[4..]), System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(r[8..]), (r[1] & 0x80) != 0, r[c..n].ToArray());
    }
}
/// <summary>
/// EmptyPayloadPackets defaults to zero, so callers may omit it.
/// </summary>
public sealed record HikMediaInspection(long Packets, long WireBytes, long RtpPackets, long UnsupportedRtpPackets,
    IReadOnlyDictionary<byte, long> PayloadTypes, long SequenceDiscontinuities, long ProgramStreamPackSignatures, string Framing, string CodecVerification,
    long EmptyPayloadPackets = 0);
public sealed record HikExtractionResult(long PacketsRead, long PacketsSelected, long BytesWritten, long NalUnits, string Format,
    bool DroppedLeadingFragment, bool DroppedTrailingFragment);
