/*
 * Sends an encoded start request through the session, checks the acknowledgement length, then
 * starts a HikPlaybackStream and hands it to the caller, disposing the returned client if any step
 * fails.
 */
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;

public sealed class HikPlaybackService(HikSession session)
{
    private readonly HikSession session = session;

    // Opens a time-range playback connection and starts the stream.
    public async Task<HikPlaybackStream> OpenAsync(
        int nvrChannel,
        HikNvrTime from,
        HikNvrTime to,
        CancellationToken ct = default)
    {
        var (client, ack) = await session.OpenPlaybackConnectionAsync(
            HikPlaybackCodec.Start(nvrChannel, from, to), ct);

        try
        {
            // Acknowledgements shorter than 28 bytes fail before any stream is built.
            if (ack.Payload.Length < 28) throw new InvalidDataException("Short playback acknowledgement.");
            var stream = new HikPlaybackStream(session, client, nvrChannel, from, to);
            await stream.StartAsync(ct);
            return stream; // Ownership transfers to the caller.
        }
        catch
        {
            // Disposes only on failure, because after a successful return the stream owns the
            // client.
            client.Dispose();
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(ack.Payload); }
    }
}
