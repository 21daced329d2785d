/*
 * Signs command headers with a four-round cipher built from the AES S-box, key schedule and column
 * mixing, all computed in code. HikCommandContext holds the session key, the MAC, the login
 * metadata and a device clock that advances with the local tick counter. HikCommandHeader.Create
 * combines these into a 32- or 48-byte header whose word at offset 8 is the signature returned by
 * Compute.
 */
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;
namespace IxveLia.HikProtocol;
internal static partial class HikCommandAuthentication
{
    /// <summary>
    /// Built once by running Substitute over all 256 byte values, which reproduces the AES S-box.
    /// </summary>
    private static readonly byte[] Sbox = Enumerable.Range(0, 256).Select(i => Substitute((byte)i)).ToArray();
    private static byte Multiply(byte a, byte b)
    {
        // Multiplication in GF(2^8) reduced by 0x11b; e.g. Multiply(0x80, 2) shifts to 0x100 and
        // reduces to 0x1b.
        var result = 0; int x = a, y = b; for (var n = 0; n < 8; n++) { if ((y & 1) != 0) result ^= x; x = (x << 1) ^ ((x & 0x80) != 0 ? 0x11b : 0); y >>= 1; } return (byte)result;
    }
    private static byte Substitute(byte value)
    {
        // Raising to the 254th power gives the multiplicative inverse, and zero stays zero. The
        // affine step then XORs in 0x63 and four left rotations, so 0 maps to 0x63.
        byte inv = 0; if (value != 0) { inv = 1; var b = value; for (var e = 254; e > 0; e >>= 1) { if ((e & 1) != 0) inv = Multiply(inv, b); b = Multiply(b, b); } }
        int x = inv, y = x ^ 0x63; for (var i = 1; i <= 4; i++) y ^= ((x << i) | (x >> (8 - i))) & 0xff; return (byte)y;
    }
    /// <summary>
    /// Command signature written at header offset 8: command, session, clock and signature base
    /// (big-endian, 16 bytes) with the MAC folded into the clock and base words, encrypted under
    /// the session key; the first four encrypted bytes are the signature.
    /// </summary>
    internal static uint Compute(uint command, uint session, uint clock, uint signatureBase, ReadOnlySpan<byte> mac, ReadOnlySpan<byte> key)
    {
        if (mac.Length != 6) throw new ArgumentException("Expected six MAC bytes.");
        Span<byte> block = stackalloc byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(block, command); BinaryPrimitives.WriteUInt32BigEndian(block[4..], session);
        BinaryPrimitives.WriteUInt32BigEndian(block[8..], clock); BinaryPrimitives.WriteUInt32BigEndian(block[12..], signatureBase);
        // The six MAC bytes land on bytes 10–15, which cover the low half of the clock word and
        // all of the base word.
        for (var i = 0; i < 6; i++) block[10 + i] ^= mac[i];
        var encrypted = EncryptFourRounds(block, key);
        try { return BinaryPrimitives.ReadUInt32BigEndian(encrypted); }
        finally { CryptographicOperations.ZeroMemory(encrypted); CryptographicOperations.ZeroMemory(block); }
    }
    internal static byte[] EncryptFourRounds(ReadOnlySpan<byte> block, ReadOnlySpan<byte> key)
    {
        if (block.Length != 16 || key.Length != 16) throw new ArgumentException("Command block and key must contain 16 bytes.");
        Span<byte> words = stackalloc byte[80]; Span<byte> state = stackalloc byte[16]; Span<byte> work = stackalloc byte[16];
        key.CopyTo(words); block.CopyTo(state);
        try
        {
            byte rcon = 1;
            // Expands the 16-byte key into five round keys (80 bytes). At each 16-byte boundary
            // the previous word is rotated, substituted and XORed with rcon, which takes the
            // values 1, 2, 4 and 8.
            for (var i = 16; i < 80; i += 4)
            {
                var t = words.Slice(i - 4, 4); byte a = t[0], b = t[1], c = t[2], d = t[3];
                if (i % 16 == 0) { var ra = (byte)(Sbox[b] ^ rcon); var rb = Sbox[c]; var rc = Sbox[d]; var rd = Sbox[a]; a = ra; b = rb; c = rc; d = rd; rcon = Multiply(rcon, 2); }
                words[i] = (byte)(words[i - 16] ^ a); words[i + 1] = (byte)(words[i - 15] ^ b); words[i + 2] = (byte)(words[i - 14] ^ c); words[i + 3] = (byte)(words[i - 13] ^ d);
            }
            for (var i = 0; i < 16; i++) state[i] ^= words[i];
            for (var round = 1; round <= 4; round++)
            {
                // Substitution and row shift happen in one pass over column-major state: row r is
                // read from column (col + r) mod 4.
                for (var col = 0; col < 4; col++) for (var row = 0; row < 4; row++) work[4 * col + row] = Sbox[state[4 * ((col + row) % 4) + row]];
                work.CopyTo(state);
                // As in the AES final round, round 4 skips column mixing.
                if (round < 4)
                {
                    for (var col = 0; col < 4; col++)
                    {
                        var i = 4 * col; byte a = state[i], b = state[i + 1], c = state[i + 2], d = state[i + 3];
                        state[i] = (byte)(Multiply(a, 2) ^ Multiply(b, 3) ^ c ^ d);
                        state[i + 1] = (byte)(a ^ Multiply(b, 2) ^ Multiply(c, 3) ^ d);
                        state[i + 2] = (byte)(a ^ b ^ Multiply(c, 2) ^ Multiply(d, 3));
                        state[i + 3] = (byte)(Multiply(a, 3) ^ b ^ c ^ Multiply(d, 2));
                    }
                }
                for (var i = 0; i < 16; i++) state[i] ^= words[round * 16 + i];
            }
            return state.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(words); CryptographicOperations.ZeroMemory(state); CryptographicOperations.ZeroMemory(work); }
    }
}
internal sealed class HikCommandContext : IDisposable
{
    internal readonly byte[] Key, Mac, DeviceMetadata;
    internal readonly uint ClockBase, SignatureBase;
    private readonly Func<uint> _ticks;
    private readonly uint _start;
    internal HikCommandContext(byte[] key, byte[] mac, uint clock, uint signatureBase, byte[] metadata, Func<uint>? ticks = null)
    {
        // Mac is copied, but Key and the metadata array are kept by reference, so Dispose also
        // clears the caller's arrays.
        Key = key; Mac = mac.ToArray(); ClockBase = clock; SignatureBase = signatureBase; DeviceMetadata = metadata;
        _ticks = ticks ?? (() => unchecked((uint)Environment.TickCount));
        // Stores the local tick at which the device clock was read; the elapsed ticks are taken
        // with unchecked arithmetic before quantizing, so the tick counter may wrap.
        _start = _ticks();
    }
    /// <summary>
    /// Elapsed ticks are milliseconds. Unless bit 0 of metadata byte 92 is set, they are truncated
    /// to seconds, e.g. 3,500 ticks add 3 to ClockBase.
    /// </summary>
    private uint Quantize(uint tick) => UsesMilliseconds ? tick : tick / 1000;
    internal bool UsesMilliseconds => DeviceMetadata.Length > 92 && (DeviceMetadata[92] & 1) != 0;
    internal uint Clock => unchecked(ClockBase + Quantize(unchecked(_ticks() - _start)));
    public void Dispose() { CryptographicOperations.ZeroMemory(Key); CryptographicOperations.ZeroMemory(DeviceMetadata); }
}
internal static class HikCommandHeader
{
    internal static byte[] Create(uint command, int payloadLength, IPAddress local, ReadOnlySpan<byte> mac, uint protocol, uint session, uint clock, uint signatureBase, ReadOnlySpan<byte> key)
    {
        if (payloadLength < 0) throw new ArgumentOutOfRangeException(nameof(payloadLength));
        if (mac.Length != 6) throw new ArgumentException("Expected six MAC bytes.");
        // The first word is header length plus payload length, e.g. 32 + 4 = 36 for IPv4 with a
        // four-byte payload.
        var ipv6 = local.AddressFamily == AddressFamily.InterNetworkV6; var length = ipv6 ? 48 : 32; var header = new byte[length]; BinaryPrimitives.WriteUInt32BigEndian(header, checked((uint)(unchecked(length) + payloadLength)));
        // Byte 4 is 0x63 when protocol is 50,339,996 or higher and 0x5a below that; byte 5 flags
        // IPv6.
        header[4] = protocol >= 50_339_996 ? (byte)0x63 : (byte)0x5a; header[5] = (byte)(ipv6 ? 1 : 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), HikCommandAuthentication.Compute(command, session, clock, signatureBase, mac, key));
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), command);
        // IPv4 bytes are written reversed at offset 16. IPv6 addresses go unreversed at 32,
        // filling the header's extra 16 bytes.
        var address = local.GetAddressBytes(); if (ipv6) address.CopyTo(header, 32); else { Array.Reverse(address); address.CopyTo(header, 16); }
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), session); mac.CopyTo(header.AsSpan(24));
        return header;
    }
}
