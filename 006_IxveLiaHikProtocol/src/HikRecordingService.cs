/*
 * Builds a recording search request, sends it over a session search connection and decodes the
 * batch messages that come back into HikRecording values. FindAsync holds the session's search
 * gate for the whole exchange, so searches on one session run one at a time. It stops on
 * cancellation, after a ten-second timeout, past 64 MiB of wire data or past 4096 records.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace IxveLia.HikProtocol;

public sealed record HikRecording(string DeviceFileName,
    uint StartWireSeconds, uint EndWireSeconds, uint SizeBytes,
    byte FileType, byte Flag4D, byte StreamType, byte Flag4F);

public sealed class HikRecordingService(HikSession session)
{
    internal static byte[] Request(int channel, HikNvrTime from,
        HikNvrTime to, uint fileType)
    {
        // Rejects channels below 1 and empty or reversed ranges; equal start and end times also
        // fail.
        if (channel < 1 || to.Value <= from.Value)
            throw new ArgumentException("Invalid channel/time range.");

        // Layout: channel at offset 0, file type at 4, start time at 36, end time at 60, every
        // other byte left zero.
        var r = new byte[88];
        BinaryPrimitives.WriteUInt32BigEndian(r, (uint)channel);
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(4), fileType);
        from.Write(r.AsSpan(36));
        to.Write(r.AsSpan(60));
        return r;
    }

    internal static IReadOnlyList<HikRecording>
        Parse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4)
            throw new InvalidDataException("Short recording search batch.");

        var count = BinaryPrimitives.ReadUInt32BigEndian(payload);
        // A batch is a big-endian count followed by exactly that many 80-byte records, e.g. count
        // 2 needs exactly 164 bytes; a count above 4096 fails before the length is compared.
        if (count > 4096 || payload.Length != (long)(4UL + 80UL * count))
            throw new InvalidDataException(
                "Recording search count/length mismatch.");

        var result = new List<HikRecording>((int)count);

        for (var i = 0; i < count; i++)
        {
            var s = payload.Slice(4 + (i * 80), 80);
            var name = s[..32];

            // The name field is 32 bytes, cut at the first zero byte; a name with no zero byte
            // keeps all 32 bytes.
            var z = name.IndexOf((byte)0);
            if (z >= 0)
                name = name[..z];

            result.Add(new(
                Encoding.ASCII.GetString(name),
                BinaryPrimitives.ReadUInt32BigEndian(s[32..]),
                BinaryPrimitives.ReadUInt32BigEndian(s[36..]),
                BinaryPrimitives.ReadUInt32BigEndian(s[40..]),
                s[76], s[77], s[78], s[79]));
        }

        return result;
    }

    public async Task<IReadOnlyList<HikRecording>> FindAsync(
        int nvrChannel, HikNvrTime from, HikNvrTime to,
        uint fileType = 255,
        CancellationToken ct = default)
    {
        using var bound = CancellationTokenSource
            .CreateLinkedTokenSource(ct, session.Lifetime);
        bound.CancelAfter(TimeSpan.FromSeconds(10));

        // Records whether the gate was actually taken, so finally releases it only then and not
        // when WaitAsync itself was cancelled.
        var locked = false;

        try
        {
            await session.RecordingSearchGate.WaitAsync(bound.Token);
            locked = true;

            var (client, header) = await session
                .OpenSearchConnectionAsync(
                    Request(nvrChannel, from, to, fileType),
                    bound.Token);

            using (client)
            {
                CryptographicOperations.ZeroMemory(header.Payload);

                var stream = client.GetStream();
                var result = new List<HikRecording>();
                long bytes = 0;

                while (true)
                {
                    var msg = await HikArchiveReader
                        .ReadAsync(stream, bound.Token);

                    bytes += msg.WireLength;
                    if (bytes > 64L * 1024 * 1024)
                        throw new InvalidDataException(
                            "Recording search byte limit.");

                    // Type 26 ends the search with what was gathered, 14 fails it, 27 carries a
                    // batch, and any other type is skipped, though its bytes still count toward
                    // the wire limit.
                    if (msg.Type == 26)
                        return result;

                    if (msg.Type == 14)
                        throw new IOException(
                            "NVR rejected recording search data.");

                    if (msg.Type != 27)
                        continue;

                    result.AddRange(Parse(msg.Payload.Span));

                    if (result.Count > 4096)
                        throw new InvalidDataException(
                            "Recording search result limit.");
                }
            }
        }
        catch (OperationCanceledException e) when (
            !ct.IsCancellationRequested &&
            !session.Lifetime.IsCancellationRequested)
        {
            // Reached only when neither the caller token nor the session lifetime was cancelled,
            // so the ten-second timer fired; those other cancellations propagate unchanged.
            throw new TimeoutException(
                "Recording search timed out.", e);
        }
        finally
        {
            if (locked)
                session.RecordingSearchGate.Release();
        }
    }
}
