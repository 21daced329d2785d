/*
 * Defines enums for stream kind, media codec and header-check outcome; only the first two fix
 * explicit numeric values.
 */
using System.Runtime.CompilerServices;

namespace IxveLia.HikProtocol;

public enum HikStreamKind { Main = 0, Sub = 1 }
public enum HikMediaCodec { H264 = 0, H265 = 1, ProgramStream = 2 }
public enum HikHeaderError
{
    /// <summary>
    /// As the first member, None is zero and so the default value.
    /// </summary>
    None,
    NeedMoreData,
    UnsupportedCommand,
    UnsupportedVersion,
    UnsupportedAddressLayout,
    InvalidLength,
    FrameTooLarge,
}
