/*
 * Opens a live connection through the session with an encoded start request, then wraps the
 * client, session lifetime, parsed acknowledgement value, diagnostics and heartbeat sender in a
 * HikLiveStream.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using IxveLia.HikProtocol;

namespace IxveLia.HikProtocol;

public sealed class HikLiveViewService {
    HikSession _session;
    public HikLiveViewService(HikSession session) => _session = session;
    public async Task<HikLiveStream> OpenAsync(int nvrChannel, HikStreamKind stream = HikStreamKind.Main,
        CancellationToken ct = default) {
        var (client, response) = await _session.OpenLiveConnectionAsync(HikLiveCodec.Start(nvrChannel, stream), ct);
        try {
            return new(client, _session.Lifetime, HikLiveCodec.Ack(response.Payload), _session.Diagnostics,
                _session.SendLiveHeartbeatAsync);
        } catch {
            client.Dispose();
            throw;
        } finally {
            CryptographicOperations.ZeroMemory(response.Payload);
        }
    }
}
