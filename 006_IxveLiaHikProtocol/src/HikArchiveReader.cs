/*
 * Reads records framed by an 8-byte big-endian header, total length then type, and copies type-20
 * payloads to an output stream until a type-21 record arrives.
 */
using System.Buffers.Binary;
namespace IxveLia.HikProtocol;
public sealed record HikArchivePacket(uint Type,ReadOnlyMemory<byte>Payload,int WireLength);
public static class HikArchiveReader{
/// <summary>
/// Length includes the header, so 8 means an empty payload; lengths under 8 or over 3145728 are
/// rejected before the payload buffer is allocated.
/// </summary>
public static async Task<HikArchivePacket>ReadAsync(Stream stream,CancellationToken ct=default){var head=new byte[8];await stream.ReadExactlyAsync(head,ct);uint length=BinaryPrimitives.ReadUInt32BigEndian(head);if(length<8||length>3145728)throw new InvalidDataException("Invalid archive record length.");var payload=new byte[length-8];await stream.ReadExactlyAsync(payload,ct);return new HikArchivePacket(BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4)),payload,(int)length);}
/// <summary>
/// Unlisted types are skipped; type 32 aborts.
/// </summary>
public static async Task<long> ExtractProgramStreamAsync(Stream input,Stream output,CancellationToken ct=default){long written=0;bool end=false;while(!end){var p=await ReadAsync(input,ct);if(p.Type==20){await output.WriteAsync(p.Payload,ct);written+=p.Payload.Length;}else if(p.Type==21)end=true;else if(p.Type==32)throw new IOException("NVR has no playback resources.");}if(written==0)throw new InvalidDataException("Archive ended without media.");return written;}}
