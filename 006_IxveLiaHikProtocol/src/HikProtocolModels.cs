/*
 * Decodes the login device-information payload into a status word and a device record, and defines
 * the exception raised for authentication failures, which can carry a device status.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace IxveLia.HikProtocol;

public sealed record HikDeviceInfo(
    string? SerialNumber,
    string SerialNumberHex,
    byte AlarmInputCount,
    byte AlarmOutputCount,
    byte DiskCount,
    byte DeviceType,
    byte AnalogChannelCount,
    byte StartChannel
) {
    internal static (uint Status, HikDeviceInfo DeviceInfo) Parse(ReadOnlySpan<byte> payload) {
        if (payload.Length < 60)
            throw new InvalidDataException("Login device information is shorter than 60 bytes.");
        uint status = BinaryPrimitives.ReadUInt32BigEndian(payload);
        var serialBytes = payload.Slice(4, 48);
        string serialHex = Convert.ToHexString(serialBytes);
        // The serial field is bytes 4-51. The hex form keeps all 48 bytes, while the text form
        // stops at the first zero and becomes null if any remaining byte falls outside 32-126.
        int end = serialBytes.IndexOf((byte)0);
        if (end >= 0) serialBytes = serialBytes[..end];
        bool printable = true;
        foreach (byte value in serialBytes) if (value is < 32 or > 126) printable = false;
        // Bytes 52-57 map out of constructor order: 52 is the type, 53 the analog channels, 54 the
        // start channel, and 55-57 the alarm inputs, alarm outputs and disks.
        return (status, new HikDeviceInfo(
            printable ? Encoding.ASCII.GetString(serialBytes) : null,
            serialHex,
            payload[55],
            payload[56],
            payload[57],
            payload[52],
            payload[53],
            payload[54]));
    }
}

public sealed class HikAuthenticationException : IOException {
    public HikAuthenticationException(string message, uint? deviceStatus = null) : base(message)
        => DeviceStatus = deviceStatus;
    public uint? DeviceStatus { get; }
}
