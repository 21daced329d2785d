/*
 * Turns raw RTP datagrams into video NAL units that start at a decodable random-access point.
 * Payload types 0 and 8 go to an optional audio decoder. The first video packet that
 * DetectParameterSet recognises fixes the codec, payload type, channel and source. Later packets
 * pass through a HikNalDepacketizer, with NALs held back until a keyframe arrives and all
 * parameter sets are stored. The sets are then replayed ahead of that keyframe, and every later
 * NAL is yielded directly.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace IxveLia.HikProtocol;

/// <summary>
/// Converts RTP payloads into codec-configured random-access units. Audio RTP is handled
/// independently; video depacketization starts at the first H.264/H.265 parameter-set NAL.
/// </summary>
public static class HikElementaryStream
{
    /// <summary>
    /// The enumeration throws InvalidDataException on a source or channel change, a sequence gap,
    /// 16 MiB without a recognised parameter set, or input ending before any keyframe. The finally
    /// block also disposes the depacketizer when a consumer stops early.
    /// </summary>
    public static async IAsyncEnumerable<HikMediaUnit> DecodeAsync(
        IAsyncEnumerable<ReadOnlyMemory<byte>> packets,
        [EnumeratorCancellation] CancellationToken ct = default,
        Action<HikAudioFrame>? audio = null)
    {
        // With no audio callback no decoder exists, so audio packets are still consumed but
        // discarded.
        var audioDecoder = audio is null ? null : new HikRtpAudioDecoder();
        HikNalDepacketizer? depacketizer = null;
        HikMediaCodec? codec = null;
        byte? payloadType = null, audioPayloadType = null;
        byte? videoChannel = null, audioChannel = null;
        uint? videoSource = null, audioSource = null;
        ushort? expectedSequence = null;
        // Sorted by NAL type so the replay runs in type order, e.g. H.265 VPS 32, SPS 33, PPS 34.
        var parameterSets = new SortedDictionary<int, byte[]>();
        var gotKeyframe = false;
        var initializationBytes = 0;
        try
        {
            await foreach (var rtp in packets.WithCancellation(ct).ConfigureAwait(false))
            {
                var packet = HikRtpPacket.Parse(rtp.Span);
                if (packet.Payload.Length == 0) continue;
                if (packet.PayloadType is 0 or 8)
                {
                    if (audioDecoder?.Push(packet) is { } frame)
                        audio?.Invoke(frame);
                    continue;
                }
                if (payloadType is null)
                {
                    // Counts only non-audio datagrams seen before the codec is found; checked
                    // addition throws instead of wrapping.
                    initializationBytes = checked(initializationBytes + rtp.Length);
                    // The codec is recognised from the NAL framing of the payload.
                    codec = DetectParameterSet(packet.Payload);
                    if (codec is null)
                    {
                        if (initializationBytes <= 16 * 1024 * 1024) continue;
                        throw new InvalidDataException("No supported video parameter sets within 16 MiB.");
                    }
                    payloadType = packet.PayloadType;
                    videoChannel = packet.Channel;
                    videoSource = packet.Source;
                    depacketizer = new HikNalDepacketizer(codec.Value, true);
                }
                // Other payload types after the lock-in are skipped, not treated as errors.
                if (packet.PayloadType != payloadType) continue;
                if (packet.Source != videoSource || packet.Channel != videoChannel)
                    throw new InvalidDataException("Video RTP source changed; reopen stream.");
                // Sequence numbers wrap as ushort: 65535 followed by 0 passes, while 65535
                // followed by 1 throws.
                if (expectedSequence is { } expected && packet.Sequence != unchecked((ushort)(expected + 1)))
                    throw new InvalidDataException("Video RTP sequence gap; reopen stream at a new keyframe.");
                expectedSequence = packet.Sequence;
                // A mid-access RTP stream may start with tail fragments whose beginnings are absent. Those belong to the
                // prior GOP and are ignored until a parameter set or non-fragment NAL opens a complete access unit.
                if (!gotKeyframe && !depacketizer.HasPendingFragment && IsContinuation(packet.Payload, codec.Value))
                    continue;
                foreach (var nal in depacketizer.Push(packet))
                {
                    // The header byte sits at offset 4, after a four-byte prefix on each unit, so
                    // 0x65 gives H.264 type 5 and 0x26 gives H.265 type 19.
                    var type = codec == HikMediaCodec.H264 ? nal[4] & 0x1F : (nal[4] >> 1) & 0x3F;
                    var annexB = codec == HikMediaCodec.H264
                        ? type is >= 7 and <= 8
                        : type is >= 32 and <= 34;
                    var keyframe = codec == HikMediaCodec.H264
                        ? type == 5
                        : type is >= 16 and <= 21;
                    // Also updated after the first keyframe, so each type keeps its newest copy.
                    if (annexB) parameterSets[type] = nal;
                    if (gotKeyframe)
                    {
                        yield return new HikMediaUnit(codec.Value, nal, packet.Timestamp, keyframe);
                        continue;
                    }
                    var ready = codec == HikMediaCodec.H264
                        ? parameterSets.ContainsKey(7) && parameterSets.ContainsKey(8)
                        : parameterSets.ContainsKey(32) && parameterSets.ContainsKey(33) && parameterSets.ContainsKey(34);
                    // Before the first keyframe, NALs are dropped unless they are a keyframe with
                    // every required set already stored.
                    if (!keyframe || !ready) continue;
                    gotKeyframe = true;
                    // Replayed sets carry the keyframe packet's timestamp and are marked as
                    // non-keyframes.
                    foreach (var parameter in parameterSets.Values)
                        yield return new HikMediaUnit(codec.Value, parameter, packet.Timestamp, false);
                    yield return new HikMediaUnit(codec.Value, nal, packet.Timestamp, keyframe);
                }
            }
            depacketizer?.Complete();
            // Input that ends before the replay fails here even if parameter sets were found.
            if (!gotKeyframe) throw new InvalidDataException("No decodable random access picture with codec parameters.");
        }
        finally
        {
            depacketizer?.Dispose();
        }
    }

    /// <summary>
    /// True for an H.264 FU-A (type 28) or H.265 fragmentation unit (type 49) whose FU header start
    /// bit 0x80 is clear; that header is byte 1 for H.264 and byte 2 for H.265.
    /// </summary>
    private static bool IsContinuation(ReadOnlySpan<byte> payload, HikMediaCodec codec) =>
        (codec, payload.Length > (codec == HikMediaCodec.H264 ? 2 : 3)) is (HikMediaCodec.H265, true)
        && ((payload[0] >> 1) & 0x3F) == 49 && (payload[2] & 0x80) == 0 ||
        (codec, payload.Length > 2) is (HikMediaCodec.H264, true)
        && (payload[0] & 0x1F) == 28 && (payload[1] & 0x80) == 0;

    /// <summary>Codec signature of a declared parameter-set NAL, including one in a STAP-A aggregation unit.</summary>
    internal static HikMediaCodec? DetectParameterSet(ReadOnlySpan<byte> b)
    {
        if (b.Length < 3 || (b[0] & 0x80) != 0) return null;
        if ((b[0] & 0x1F) is 7)
            switch (b[1])
            {
                // Byte 1 of an SPS is profile_idc; other profiles are not recognised.
                case 66 or 77 or 88 or 100 or 110 or 122 or 244:
                    return HikMediaCodec.H264;
            }
        // 0x40 0x01 is an H.265 VPS header (type 32, layer 0, temporal id plus one of 1).
        if (b[0] is 0x40 && b[1] == 1) return HikMediaCodec.H265;
        // STAP-A (H.264) / Aggregation Packet (H.265) carrying [7,8] or [32..]: each unit is 16-bit-length prefixed.
        if (((b[0] & 0x1F) is 24) && b.Length > 5)
        {
            // E.g. 0x78 0x00 0x0A 0x67 0x42: a length of 10 at offset 1, then an SPS with profile
            // 66 at offset 3, giving H.264. Only the first unit is examined.
            var size = BinaryPrimitives.ReadUInt16BigEndian(b[1..]);
            if (size is > 0 && size <= b.Length - 3)
            {
                var inner = DetectParameterSet(b.Slice(3, size));
                if (inner == HikMediaCodec.H264) return HikMediaCodec.H264;
            }
        }
        // 0x60 0x01 is an H.265 aggregation header (type 48); the first unit's length is at offset
        // 2 and the unit starts at offset 4.
        if (b[0] is 0x60 && b[1] == 1 && b.Length > 6)
        {
            var size = BinaryPrimitives.ReadUInt16BigEndian(b[2..]);
            if (size is > 0 && size <= b.Length - 4 && DetectParameterSet(b.Slice(4, size)) == HikMediaCodec.H265)
                return HikMediaCodec.H265;
        }
        return null;
    }
}
