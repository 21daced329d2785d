/*
 * Immutable record of one recorder channel, whose nullable members may hold no value.
 */
namespace IxveLia.HikProtocol;

public sealed record HikChannel(int NvrChannel, int DisplayNumber, string Name, string Type,
    bool? Online, bool? Enabled, byte? StreamMode, uint? RemoteChannel, string[] SupportedStreams,
    byte? ConfiguredStream)
{
    public uint? NameDeviceStatus { get; init; }
}
