using System.Buffers.Binary;
using IxveLia.HikProtocol;

namespace IxveLia.Tests;

public class ElementaryStreamTests
{
    internal static byte[] Rtp(ushort sequence, byte payloadType, params byte[] payload)
    {
        var frame = new byte[16 + payload.Length];
        frame[0] = 0x24;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), (ushort)frame.Length);
        frame[4] = 0x80; frame[5] = payloadType;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(6), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(8), 9000u * sequence);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(12), 0x55667788);
        payload.CopyTo(frame, 16);
        return frame;
    }

    static async IAsyncEnumerable<ReadOnlyMemory<byte>> Feed(params byte[][] packets)
    {
        foreach (var p in packets) { await Task.Yield(); yield return p; }
    }

    static readonly byte[] Sps = [0x67, 66, 0, 30, 0xAB];
    static readonly byte[] Pps = [0x68, 0xCE, 0x3C, 0x80];

    static byte[] StapA() => [0x18, 0, (byte)Sps.Length, .. Sps, 0, (byte)Pps.Length, .. Pps];

    [Fact]
    public async Task AggregatedAndFragmentedH264_YieldsParameterSetsThenKeyframe()
    {
        var units = new List<HikMediaUnit>();
        await foreach (var unit in HikElementaryStream.DecodeAsync(Feed(
            Rtp(9, 96, 0x7C, 0x05, 0xEE),           // tail of an earlier unit: ignored
            Rtp(10, 96, StapA()),
            Rtp(11, 96, 0x7C, 0x85, 1, 2),          // FU-A start of an IDR slice
            Rtp(12, 96, 0x7C, 0x05, 3),
            Rtp(13, 96, 0x7C, 0x45, 4),             // FU-A end
            Rtp(14, 96, 0x41, 9, 9))))
            units.Add(unit);
        Assert.Equal([7, 8, 5, 1], units.Select(u => u.Data.Span[4] & 0x1F));
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 1, 2, 3, 4 }, units[2].Data.ToArray());
        Assert.Equal([false, false, true, false], units.Select(u => u.KeyFrame));
        Assert.All(units, u => Assert.Equal(HikMediaCodec.H264, u.Codec));
    }

    [Fact]
    public async Task SequenceGap_IsRefused()
    {
        await Assert.ThrowsAsync<InvalidDataException>(async () =>
        {
            await foreach (var _ in HikElementaryStream.DecodeAsync(Feed(
                Rtp(1, 96, StapA()), Rtp(2, 96, 0x65, 1), Rtp(4, 96, 0x41, 2)))) { }
        });
    }

    [Fact]
    public async Task StreamWithoutKeyframe_IsRefused()
    {
        await Assert.ThrowsAsync<InvalidDataException>(async () =>
        {
            await foreach (var _ in HikElementaryStream.DecodeAsync(Feed(Rtp(1, 96, StapA()), Rtp(2, 96, 0x41, 2)))) { }
        });
    }

    [Fact]
    public async Task H265AggregationAndFragments_AreReassembled()
    {
        byte[] vps = [0x40, 0x01, 0x0C], sps = [0x42, 0x01, 0x01], pps = [0x44, 0x01, 0xC1];
        byte[] ap = [0x60, 0x01, 0, 3, .. vps, 0, 3, .. sps, 0, 3, .. pps];
        var units = new List<HikMediaUnit>();
        await foreach (var unit in HikElementaryStream.DecodeAsync(Feed(
            Rtp(1, 96, ap),
            Rtp(2, 96, 0x62, 0x01, 0x80 | 19, 7),   // FU start, IDR_W_RADL
            Rtp(3, 96, 0x62, 0x01, 0x40 | 19, 8))))
            units.Add(unit);
        Assert.Equal([32, 33, 34, 19], units.Select(u => (u.Data.Span[4] >> 1) & 0x3F));
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x26, 0x01, 7, 8 }, units[3].Data.ToArray());
        Assert.True(units[3].KeyFrame);
    }
}
