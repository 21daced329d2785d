/*
 * Opens a TCP connection to a device and runs a request/response login over it, returning a
 * HikSession that takes over the connected client. LoginAsync validates inputs, encodes the
 * credentials and applies one token combining caller cancellation and a timeout. AuthenticateAsync
 * sends an RSA public-key probe, may renegotiate a larger key once, answers a single challenge
 * with a proof, and accepts the final success reply. Credential, secret and response buffers are
 * zeroed as soon as they are no longer needed.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;

/// <summary>Performs the device login and challenge-response authentication sequence.</summary>
public sealed class HikAuthentication
{
    /// <summary>Connects and authenticates a device session.</summary>
    public async Task<HikSession> LoginAsync(
        string host,
        int port,
        string username,
        ReadOnlyMemory<char> password,
        TimeSpan? timeout = null,
        CancellationToken ct = default,
        HikProtocolDiagnostics? diagnostics = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // Defaults to 15 seconds; the same token covers both the connect and the whole
        // authentication exchange, not just the TCP handshake.
        var connectTimeout = timeout ?? TimeSpan.FromSeconds(15);
        if (connectTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        // Credentials become byte arrays up front, with 32 and 64 passed as the limits, so the
        // finally block can wipe them whatever the outcome.
        byte[] user = HikAuthenticationCodec.EncodeAscii(username, 32, nameof(username));
        byte[] pass = HikAuthenticationCodec.EncodeAscii(password.Span, 64, nameof(password));
        // Linking to ct lets the catch below tell a timeout (only the linked source fired) apart
        // from caller cancellation, which propagates unchanged.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(connectTimeout);
        long startedAtTicks = Stopwatch.GetTimestamp();
        diagnostics?.Emit("login.begin", 65536, "login", startedAtTicks);
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, attempt.Token);
            client.NoDelay = true;
            // The local address of this connection goes into every request header and selects the
            // interface whose MAC is sent.
            var local = ((IPEndPoint)client.Client.LocalEndPoint!).Address;
            var mac = FindMac(local);
            var (packet, word, info, context) = await AuthenticateAsync(client.GetStream(), local, mac,
                user, pass, attempt.Token);
            diagnostics?.Emit("login.complete", 65536, "login", startedAtTicks,
                payload: context.DeviceMetadata.Length, status: 1, outcome: "success");
            return new HikSession(client, packet, word, info, context, diagnostics);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            diagnostics?.Emit("login.failed", 65536, "login", startedAtTicks, outcome: "timeout");
            // Each failure path disposes the client itself because no session took ownership; on
            // success it is left open for HikSession.
            client.Dispose();
            throw new TimeoutException("Hikvision authentication timed out.");
        }
        catch (HikAuthenticationException ex)
        {
            diagnostics?.Emit("login.failed", 65536, "login", startedAtTicks,
                status: ex.DeviceStatus, outcome: "rejected-or-unsupported");
            client.Dispose();
            throw;
        }
        catch
        {
            diagnostics?.Emit("login.failed", 65536, "login", startedAtTicks, outcome: "failed");
            client.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pass);
            CryptographicOperations.ZeroMemory(user);
        }
    }

    /// <summary>
    /// Returns the 6-byte physical address of an interface holding the local address, or six zero
    /// bytes if none qualifies.
    /// </summary>
    private static byte[] FindMac(IPAddress local)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            bool matches = nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(local));
            var bytes = nic.GetPhysicalAddress().GetAddressBytes();
            if (matches && bytes.Length == 6) return bytes;
        }
        return new byte[6];
    }
    // Protocol-owned state sequence; normal/flagged response branches share local cleanup.
    internal static async Task<(uint Kind, uint Word, HikDeviceInfo Info, HikCommandContext Context)>
        AuthenticateAsync(Stream stream, IPAddress local, byte[] mac, byte[] user, byte[] password,
            CancellationToken ct)
    {
        // The first probe carries this 1024-bit public key; a kind-1300 reply switches to 2048
        // bits.
        using var rsa = RSA.Create(1024);
        bool rsa2048 = false, haveChallenge = false;
        uint challengeWord = 0;
        // Filled from the decrypted secret; handed to HikCommandContext on success and wiped
        // otherwise.
        byte[] commandKey = new byte[16];
        bool contextTransferred = false;
        byte version = 0x5A;
        byte[] payload = HikAuthenticationCodec.Probe(user, rsa.ExportRSAPublicKey(), false);
        try
        {
            // A normal branch sends one response, a flagged branch two, and
            // RSA-size negotiation may restart once at most. Bound the task.
            for (int step = 0; step < 4; step++)
            {
                // Example: with renegotiation, step 0 gets the 1300 reply, step 1 the challenge
                // and step 2 the success; without it two steps suffice. The version byte changes
                // to 0x63 after a kind-100 challenge.
                var header = HikAuthenticationCodec.Header(payload.Length, local, mac, version);
                await stream.WriteAsync(header, ct);
                await stream.WriteAsync(payload, ct);
                // The sent payload is wiped and replaced with an empty array, so the outer finally
                // only clears a newly built one.
                CryptographicOperations.ZeroMemory(payload);
                payload = [];
                var response = await HikFrameReader.ReadResponseAsync(stream, 65536u, ct);
                var (kind, status, body, salt, multiple) = HikAuthenticationCodec.Unwrap(response);
                try
                {
                    // Kind 1 is the final success reply; it is accepted only after a challenge was
                    // answered, with header status 1 and Word0C at least 50339996.
                    if (kind == 1)
                    {
                        if (response.Header.Status != 1)
                            throw new HikAuthenticationException("Unsupported flagged success response.", response.Header.Status);
                        if (!haveChallenge)
                            throw new HikAuthenticationException(
                                "Device accepted an unrecognized initial login variant; session was not accepted.", 1);
                        if (response.Header.Word0C < 50339996u)
                            throw new HikAuthenticationException("Unsupported session protocol version.", 1);
                        var (sessionId, info) = HikDeviceInfo.Parse(body);
                        if (body.Length > 73 && (body[73] & 0x40) != 0 &&
                            !HikAuthenticationCodec.SessionBindingMatches(sessionId, challengeWord, mac))
                            throw new HikAuthenticationException("Session binding validation failed.", 1);
                        // Device-command integrity applies only when bit 0x40
                        // of byte 73 is set.
                        bool deviceIntegrity = body.Length > 73 && (body[73] & 0x40) != 0;
                        // body.ToArray() copies the metadata before the inner finally zeroes body;
                        // contextTransferred keeps commandKey from being wiped, and the tuple
                        // returns the parsed session id and Word0C.
                        var context = new HikCommandContext(commandKey, mac, challengeWord,
                            deviceIntegrity ? response.Header.Word04 : 0u, body.ToArray());
                        contextTransferred = true;
                        return (sessionId, response.Header.Word0C, info, context);
                    }
                    // Key renegotiation is allowed once and only before any challenge; the body
                    // needs at least 4 bytes with bit 2 set in its little-endian first word.
                    if (kind == 1300 && !haveChallenge && !rsa2048)
                    {
                        if (body.Length < 4 || (BinaryPrimitives.ReadUInt32LittleEndian(body) & 2) == 0)
                            throw new HikAuthenticationException("Unsupported RSA key negotiation.", kind);
                        // Changing KeySize gives the RSA object a new 2048-bit key, which the
                        // second probe (flagged true) exports.
                        rsa.KeySize = 2048;
                        rsa2048 = true;
                        payload = HikAuthenticationCodec.Probe(user, rsa.ExportRSAPublicKey(), true);
                        continue;
                    }
                    // Once a proof has been sent, any reply other than kind 1 ends the login.
                    if (haveChallenge) throw new HikAuthenticationException("Authentication rejected by device.", kind);
                    byte[] secret;
                    if (kind == 99)
                    {
                        // The ciphertext must be exactly one key length: 128 bytes with the first
                        // key, 256 after renegotiation.
                        if (body.Length != rsa.KeySize / 8) throw new InvalidDataException("RSA challenge length does not match negotiated key.");
                        secret = rsa.Decrypt(body, RSAEncryptionPadding.Pkcs1);
                    }
                    else if (kind == 100 && response.Header.Word0C >= 50339996u)
                    {
                        try { secret = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(body)); }
                        catch (FormatException ex) { throw new InvalidDataException("Invalid Base64 challenge.", ex); }
                        version = 0x63;
                    }
                    else throw new HikAuthenticationException("Authentication rejected or unsupported challenge variant.", kind);
                    try
                    {
                        payload = HikAuthenticationCodec.Proof(user, password, secret, salt, multiple);
                        // A secret shorter than 16 bytes leaves the rest of commandKey zero; a
                        // 10-byte secret fills bytes 0-9 only.
                        secret.AsSpan(0, Math.Min(16, secret.Length)).CopyTo(commandKey);
                    }
                    finally { CryptographicOperations.ZeroMemory(secret); }
                    // Word04 of the challenge header is later used for the session-binding check
                    // and stored in the context.
                    challengeWord = response.Header.Word04;
                    haveChallenge = true;
                }
                finally
                {
                    // These buffers are wiped on every branch, including continue, return and
                    // throw paths.
                    CryptographicOperations.ZeroMemory(response.Payload);
                    CryptographicOperations.ZeroMemory(body);
                    CryptographicOperations.ZeroMemory(salt);
                }
            }
            throw new HikAuthenticationException("Authentication exceeded the supported transition limit.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            // commandKey survives only when the returned context owns it.
            if (!contextTransferred) CryptographicOperations.ZeroMemory(commandKey);
        }
    }
}
