/*
 * Builds and checks the byte frames of a login exchange. ASCII credentials are validated, and a
 * probe payload with the username and public key is placed after a header that holds the local
 * address and MAC. Unwrap splits a response status into flags, an optional trailing 64-byte salt
 * and a SHA-256 or MD5 choice, which Proof then uses to make HMACs over the server challenge.
 * Checksum and SessionBindingMatches verify replies, and no state is shared between calls.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;

internal static class HikAuthenticationCodec
{
    internal const uint InitialCommand = 0x00010000;
    internal const uint ModernProtocol = 0x0300209c;

    /// <summary>
    /// Rejects empty or overlong text and any NUL or non-ASCII character, so the returned array has
    /// exactly one byte per character.
    /// </summary>
    internal static byte[] EncodeAscii(ReadOnlySpan<char> text, int maxLength, string name)
    {
        if (text.Length == 0 || text.Length > maxLength)
            throw new ArgumentException($"{name}: length must be 1..{maxLength} ASCII characters.");
        foreach (char character in text)
            if (character == 0 || character > 0x7f)
                throw new ArgumentException($"{name}: only non-NUL ASCII is confirmed for this implementation.");
        var bytes = new byte[text.Length];
        System.Text.Encoding.ASCII.GetBytes(text, bytes);
        return bytes;
    }

    internal static byte[] Probe(ReadOnlySpan<byte> username, ReadOnlySpan<byte> publicKey, bool rsa2048)
    {
        // The username starts a zero-padded 48-byte field. With RSA-2048 a big-endian 2 sits at
        // offset 48, so the key starts at 52 instead of 48.
        var payload = new byte[(rsa2048 ? 52 : 48) + publicKey.Length];
        username.CopyTo(payload);
        if (rsa2048) BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(48), 2);
        publicKey.CopyTo(payload.AsSpan(rsa2048 ? 52 : 48));
        return payload;
    }

    internal static byte[] Header(int payloadLength, IPAddress localAddress, ReadOnlySpan<byte> mac, byte version = 0x5a)
    {
        bool ipv6 = localAddress.AddressFamily == AddressFamily.InterNetworkV6;
        if (!ipv6 && localAddress.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("Unsupported address family.");
        if (mac.Length != 6)
            throw new ArgumentException("MAC must have 6 bytes.");
        // The first word is the whole frame length, header included, and checked arithmetic throws
        // on overflow. For example, IPv4 with a 100-byte payload gives 36 + 100 = 136.
        int length = ipv6 ? 52 : 36;
        var header = new byte[length];
        BinaryPrimitives.WriteUInt32BigEndian(header, checked((uint)(length + payloadLength)));
        header[4] = version;
        header[5] = ipv6 ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), InitialCommand);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(16), 0x05013d4b);
        header[23] = 1;
        if (ipv6)
        {
            localAddress.GetAddressBytes().CopyTo(header, 36);
        }
        else
        {
            var ipv4 = localAddress.GetAddressBytes();
            // IPv4 bytes are stored reversed at offset 24, while IPv6 bytes keep network order at
            // offset 36.
            ipv4.AsSpan().Reverse();
            ipv4.CopyTo(header, 24);
        }
        mac.CopyTo(header.AsSpan(28));
        header[34] = ipv6 ? (byte)'L' : (byte)'o';
        return header;
    }

    internal static byte[] Proof(ReadOnlySpan<byte> username, ReadOnlySpan<byte> password, ReadOnlySpan<byte> challenge,
        ReadOnlySpan<byte> salt, bool sha256Hmac)
    {
        // The challenge ends at its first NUL and must then be 1 to 64 bytes long.
        int zero = challenge.IndexOf((byte)0);
        if (zero >= 0) challenge = challenge[..zero];
        if (challenge.Length is < 1 or > 64)
            throw new InvalidDataException("Unsupported challenge length.");
        byte[]? derived = null;
        byte[]? combined = null;
        byte[]? userHash = null;
        byte[]? passwordHash = null;
        try
        {
            // With a salt, the password becomes the 64 lowercase hex characters of
            // SHA-256(username, salt, password). Without a salt, only its first 32 bytes are used.
            if (!salt.IsEmpty)
            {
                if (salt.Length != 64 || salt.Contains((byte)0))
                    throw new InvalidDataException("Invalid 64-byte password salt.");
                combined = new byte[username.Length + 64 + password.Length];
                username.CopyTo(combined);
                salt.CopyTo(combined.AsSpan(username.Length));
                password.CopyTo(combined.AsSpan(username.Length + 64));
                Span<byte> sha = stackalloc byte[32];
                SHA256.HashData(combined, sha);
                derived = new byte[64];
                ReadOnlySpan<byte> hex = "0123456789abcdef"u8;
                for (int index = 0; index < sha.Length; index++)
                {
                    derived[index * 2] = hex[sha[index] >> 4];
                    derived[index * 2 + 1] = hex[sha[index] & 0x0f];
                }
                CryptographicOperations.ZeroMemory(sha);
                password = derived;
            }
            else
            {
                password = password[..Math.Min(32, password.Length)];
            }
            userHash = sha256Hmac ? HMACSHA256.HashData(challenge, username) : HMACMD5.HashData(challenge, username);
            passwordHash = sha256Hmac ? HMACSHA256.HashData(challenge, password) : HMACMD5.HashData(challenge, password);
            // The user HMAC fills offset 0 and the password HMAC starts at 32. MD5 leaves bytes 16
            // to 31 zero and gives 48 bytes, while SHA-256 gives 64.
            var result = new byte[32 + passwordHash.Length];
            userHash.CopyTo(result, 0);
            passwordHash.CopyTo(result, 32);
            return result;
        }
        finally
        {
            // Temporaries are wiped even when an exception escapes, but the returned array is not.
            foreach (byte[]? secret in new[] { derived, combined, userHash, passwordHash })
                if (secret is not null) CryptographicOperations.ZeroMemory(secret);
        }
    }

    internal static (uint Status, byte Flags, byte[] ChallengeOrServiceReason, byte[] Salt, bool Sha256) Unwrap(HikResponseFrame response)
    {
        uint rawStatus = response.Header.Status;
        // The top status byte holds the flags, and zero means the payload passes through with no
        // salt. Otherwise bit 0 must be set, the last 64 payload bytes become the salt and the
        // status keeps its low 24 bits. SHA-256 is chosen when flag bit 1 is set, except when the
        // flags equal 0x63.
        byte flags = (byte)(rawStatus >> 24);
        if (flags == 0) return (rawStatus, flags, response.Payload, [], false);
        if ((flags & 1) == 0 || response.Payload.Length <= 64)
            throw new InvalidDataException("Unsupported authentication response flags or missing salt.");
        return (rawStatus & 0x00ffffff, flags, response.Payload[..^64], response.Payload[^64..],
            flags != 0x63u && (rawStatus & 0x02000000u) != 0);
    }

    internal static uint Checksum(uint status, uint protocol, ReadOnlySpan<byte> payload)
    {
        // Adds every byte of the little-endian status and protocol words to every payload byte.
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(head, status);
        BinaryPrimitives.WriteUInt32LittleEndian(head[4..], protocol);
        uint sum = 0;
        foreach (var value in head) sum += value;
        foreach (var value in payload) sum += value;
        return sum;
    }

    /// <summary>
    /// A wire value is accepted in either byte order.
    /// </summary>
    internal static bool ChecksumMatches(uint expected, uint wire) =>
        expected == wire || expected == BinaryPrimitives.ReverseEndianness(wire);

    internal static bool SessionBindingMatches(uint sessionId, uint challengeWord, ReadOnlySpan<byte> mac)
    {
        if (mac.Length != 6) throw new ArgumentException("MAC must have 6 bytes.");
        // Example: a MAC of all 0xff gives (244 + 242 + 5 + 3 + 1 + 240) * 5 = 3675, so the check
        // passes when challengeWord + 3675 equals sessionId.
        uint expected = (uint)(((mac[4] & 0xf4) + (mac[2] & 0xf2) + (mac[5] & 5) + (mac[3] & 3) + (mac[1] & 1) + (mac[0] & 0xf0)) * 5);
        return challengeWord + expected == sessionId;
    }
}
