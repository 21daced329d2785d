/*
 * Reads a device's channel list over a HikSession, picking one of two response layouts from the
 * login metadata held on the session context. SelectV40 decides the layout. The async methods then
 * send the matching request, pass the payload to ParseV40 or ParseV31, and zero it in a finally
 * block whether parsing succeeds or throws. GetChannelsAsync walks every V40 group and can add one
 * name lookup per channel, while GetFirstGroupAsync stops after group zero. Validate checks each
 * payload's length and leading size word before any offset is read.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace IxveLia.HikProtocol;
public sealed class HikChannelService
{
    private readonly HikSession _session;
    public HikChannelService(HikSession session) { _session = session; }

    public async Task<HikChannelGroup> GetFirstGroupAsync(CancellationToken ct = default)
    {
        var metadata = _session.Context.DeviceMetadata;
        var v40 = SelectV40(metadata);
        var command = checked((uint)(v40 ? 0x110154 : 0x110152));
        _session.TraceSelection(v40 ? "V40" : "V31", command);
        var count = 0; var start = 0;
        if (!v40)
        {
            if (_session.ProtocolVersion < 0x0301_25DE) throw new NotSupportedException("Legacy configuration is not reconstructed.");
            // The digital slot count combines byte 60 as the low byte and byte 72 as the high
            // byte, e.g. 8 and 0 give 8. A byte beyond the metadata length counts as zero.
            count = metadata.Length > 60 ? metadata[60] : 0;
            if (metadata.Length > 72) count += metadata[72] * 256;
            if (count > 32) throw new NotSupportedException("V31 exceeds the reconstructed slot count.");
            // A nonzero byte 70 gives the first digital number. Otherwise zero slots give 0, and
            // because count is at most 32 here, any other count falls back to 33.
            start = metadata.Length > 70 && metadata[70] != 0 ? metadata[70] : (count == 0 ? 0 : count < 64 ? 33 : 1);
        }
        // The V40 request carries a four-byte big-endian group index, all zeros here for group 0;
        // the V31 request has no payload.
        var response = await _session.ExchangeAsync(command, v40 ? new byte[4] : ReadOnlyMemory<byte>.Empty, ct);
        try
        {
            if (v40)
            {
                var parsed = ParseV40(response.Payload, 0, _session.DeviceInfo.StartChannel);
                return new HikChannelGroup("V40", parsed.GroupCount, parsed.Channels);
            }
            return new HikChannelGroup("V31", 1, ParseV31(response.Payload, _session.DeviceInfo.AnalogChannelCount, start, count, _session.DeviceInfo.StartChannel));
        }
        finally { CryptographicOperations.ZeroMemory(response.Payload); }
    }

    public async Task<IReadOnlyList<HikChannel>> GetChannelsAsync(CancellationToken ct = default, bool includeNames = true)
    {
        var metadata = _session.Context.DeviceMetadata;
        var v40 = SelectV40(metadata); _session.TraceSelection(v40 ? "V40" : "V31", v40 ? 0x110154u : 0x110152u);
        var result = new List<HikChannel>();
        if (v40)
        {
            var groups = 1u;
            // groups starts at 1 so that group 0 is always requested. Its reply sets the real
            // group count, and every later reply must report the same count.
            for (uint group = 0; group < groups; group++)
            {
                var payload = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(payload, group);
                var frame = await _session.ExchangeAsync(0x110154, payload, ct);
                try
                {
                    var parsed = ParseV40(frame.Payload, group, _session.DeviceInfo.StartChannel);
                    if (group == 0) groups = parsed.GroupCount; else if (groups != parsed.GroupCount) throw new InvalidDataException("Channel group count changed during enumeration.");
                    result.AddRange(parsed.Channels);
                }
                finally { CryptographicOperations.ZeroMemory(frame.Payload); }
            }
        }
        else
        {
            if (_session.ProtocolVersion < 0x0301_25DE) throw new NotSupportedException("Legacy channel configuration is not reconstructed.");
            var count = metadata.Length > 60 ? metadata[60] : 0;
            if (metadata.Length > 72) count += metadata[72] * 256;
            if (count > 32) throw new NotSupportedException("V31 exposes at most 32 digital slots; refusing an incomplete list.");
            var start = metadata.Length > 70 && metadata[70] != 0 ? metadata[70] : (count == 0 ? 0 : count < 64 ? 33 : 1);
            var frame = await _session.ExchangeAsync(0x110152, ReadOnlyMemory<byte>.Empty, ct);
            try { result.AddRange(ParseV31(frame.Payload, _session.DeviceInfo.AnalogChannelCount, start, count, _session.DeviceInfo.StartChannel)); }
            finally { CryptographicOperations.ZeroMemory(frame.Payload); }
        }
        // Each channel costs one request, keyed by its NvrChannel in big-endian. A
        // HikCommandException leaves that channel unnamed and records the device status. Any other
        // failure, including a malformed name reply, ends the whole call.
        if (includeNames)
            for (var i = 0; i < result.Count; i++)
            {
                var payload = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(payload, (uint)result[i].NvrChannel);
                try { var frame = await _session.ExchangeAsync(0x110010, payload, ct); try { result[i] = result[i] with { Name = ParseName(frame.Payload) }; } finally { CryptographicOperations.ZeroMemory(frame.Payload); } }
                catch (HikCommandException ex) { result[i] = result[i] with { NameDeviceStatus = ex.DeviceStatus }; }
            }
        return result;
    }

    /// <summary>Selects a channel for a live test.</summary>
    public static HikChannel SelectForLive(IReadOnlyList<HikChannel> channels, int? displayNumber)
    {
        // A null displayNumber passes this check because the lifted comparison yields false. Null
        // then means the lowest-numbered online channel.
        if (displayNumber < 1) throw new ArgumentOutOfRangeException(nameof(displayNumber));
        // With a number, every channel carrying that DisplayNumber is collected, so duplicates
        // fail the uniqueness check below. Without a number, at most one online channel is taken.
        var matches = displayNumber is int wanted ? channels.Where(c => c.DisplayNumber == wanted).ToArray() : channels.Where(c => c.Online == true).OrderBy(c => c.DisplayNumber).Take(1).ToArray();
        if (matches.Length != 1) throw new InvalidDataException("No unique channel matches the selected display number/first-online choice.");
        var channel = matches[0];
        if (channel.Online != true) throw new InvalidDataException("Selected channel is offline or its online status is unknown; live test was not started.");
        if (channel.NvrChannel < 1 || channels.Count(c => c.NvrChannel == channel.NvrChannel) != 1) throw new InvalidDataException("Ambiguous NVR channel mapping.");
        return channel;
    }

    internal static bool SelectV40(ReadOnlySpan<byte> metadata)
    {
        if (metadata.Length < 60) throw new InvalidDataException("Missing login metadata for channel selection.");
        // The protocol code comes from byte 52. When that byte is zero, it comes from a big-endian
        // ushort at 64 for 80-byte metadata, or at 66 otherwise; e.g. bytes 08 FD there give 2301,
        // which is in the list. A set high bit at byte 62 (80 bytes) or 64 also selects V40.
        var protocol = (int)metadata[52];
        var directed = metadata.Length == 80 ? 64 : 66;
        if (protocol == 0 && metadata.Length >= directed + 2) protocol = BinaryPrimitives.ReadUInt16BigEndian(metadata[directed..]);
        var marker = metadata.Length == 80 ? 62 : 64;
        return Array.Exists(new[] { 200, 201, 202, 199, 203, 179, 110, 111, 115, 114, 2301 }, p => p == protocol)
            || (metadata.Length > marker && (metadata[marker] & 0x80) != 0);
    }

    /// <summary>
    /// Layout: big-endian uint32 counts sit at 4 (groups), 8 (analog), 12 (digital) and 16 (first
    /// digital number). Analog online bits start at byte 20, low bit first. Up to 64 digital
    /// records of 256 bytes start at 11292, and the last one ends at 27676, inside the 27,696-byte
    /// structure.
    /// </summary>
    internal static (uint GroupCount, IReadOnlyList<HikChannel> Channels) ParseV40(ReadOnlySpan<byte> data, uint group, int analogStart = 1)
    {
        Validate(data, 27_696);
        var groups = Read(data, 4); var analog = Read(data, 8); var digital = Read(data, 12); var start = Read(data, 16);
        if (groups == 0 || groups > 64 || group >= groups || analog > 0x40 || digital > groups * 0x40 || start > int.MaxValue || start + digital > int.MaxValue || (digital > 0 && start == 0) || (analog > 0 && analogStart < 1)) throw new InvalidDataException("Invalid V40 channel counts or numbering.");
        var result = new List<HikChannel>();
        if (group == 0)
            for (var i = 0; i < analog; i++) result.Add(new HikChannel(analogStart + i, i + 1, null, "Analog", null, (data[20 + i / 8] & (1 << i % 8)) != 0, null, null, null, null));
        // This group's slot count is the digital total minus 64 for each earlier group, clamped to
        // 0..64; e.g. 100 digital channels give 64 in group 0 and 36 in group 1.
        var count = checked((int)Math.Min(0x40, Math.Max(0, digital - (long)group * 0x40)));
        for (var slot = 0; slot < count; slot++)
        {
            var offset = 11292 + slot * 0x100;
            var record = data.Slice(offset, 0x100); var type = record[0];
            bool? online = null; uint? code = null; byte? v5Protocol = null;
            // Only record types 0 and 6 are decoded, and any other type leaves online and code
            // null. Type 0 takes its code from byte 6. Type 6 takes a uint32 at 8 and also a
            // protocol byte at 13.
            if (type == 0 || type == 6)
            {
                if (record[4] > 1) throw new InvalidDataException("Invalid channel online flag.");
                online = record[4] != 0; code = type == 0 ? record[6] : Read(record, 8);
                if (type == 6) v5Protocol = record[13];
            }
            var groupSlot = checked((int)group * 0x40 + slot);
            // The first number is start plus the slot's index across all groups. The second
            // continues after the analog channels; e.g. 4 analog channels with group 1, slot 2
            // give index 66 and second number 71.
            result.Add(new HikChannel(checked((int)start + groupSlot), checked((int)analog + groupSlot + 1), null, "Digital", online, null, type, code, null, v5Protocol));
        }
        return (groups, result);
    }

    /// <summary>
    /// V31 layout: analog online bits start at byte 5636, and 36-byte digital records start at
    /// 5640, with byte 0 as the online flag and byte 2 as the code. 32 records end exactly at 6792.
    /// </summary>
    internal static IReadOnlyList<HikChannel> ParseV31(ReadOnlySpan<byte> data, int analog, int start, int digital, int analogStart = 1)
    {
        Validate(data, 6_792);
        if (analog is < 0 or > 0x20 || digital is < 0 or > 0x20 || (analog > 0 && analogStart < 1) || start < 0 || (long)start + digital > int.MaxValue) throw new InvalidDataException("Invalid V31 channel counts.");
        var result = new List<HikChannel>();
        for (var i = 0; i < analog; i++) result.Add(new HikChannel(analogStart + i, i + 1, null, "Analog", null, (data[5636 + i / 8] & (1 << i % 8)) != 0, null, null, null, null));
        for (var slot = 0; slot < digital; slot++)
        {
            var record = data.Slice(5640 + slot * 0x24, 0x24);
            if (record[0] > 1) throw new InvalidDataException("Invalid channel online flag.");
            result.Add(new HikChannel(start + slot, analog + slot + 1, null, "Digital", record[0] != 0, null, 0, record[2], null, null));
        }
        return result;
    }

    /// <summary>
    /// The name is the 32 bytes after the size word, cut at the first zero byte. Strict UTF-8
    /// decoding turns invalid bytes into a null name rather than replacement characters.
    /// </summary>
    internal static string? ParseName(ReadOnlySpan<byte> data)
    {
        Validate(data, 1_968);
        var name = data.Slice(4, 32); var terminator = name.IndexOf((byte)0);
        if (terminator >= 0) name = name[..terminator];
        try { return new UTF8Encoding(false, true).GetString(name); } catch (DecoderFallbackException) { return null; }
    }
    private static uint Read(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
    /// <summary>
    /// The length may be the exact size or the size rounded up to a multiple of 16, e.g. 6792 or
    /// 6800. The first big-endian word must equal the unpadded size.
    /// </summary>
    private static void Validate(ReadOnlySpan<byte> data, int size)
    {
        if (data.Length != size && data.Length != (size + 15) / 16 * 16) throw new InvalidDataException("Unexpected channel configuration length.");
        if (Read(data, 0) != size) throw new InvalidDataException("Unexpected channel configuration structure size.");
    }
}
public sealed record HikChannelGroup(string Variant, uint GroupCount, IReadOnlyList<HikChannel> Channels);
