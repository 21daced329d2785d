/*
 * Managed mirrors of native SDK structures passed by ref to the calls in SdkEngine: device info
 * filled at login, one search result per FindNextFile call, and live-preview parameters. The first
 * two use sequential layout with 1-byte packing, so field order and field types fix the byte
 * layout. Fixed-size arrays and strings are marshalled inline at the SizeConst shown, and callers
 * must supply arrays of exactly that length.
 */
using System.Runtime.InteropServices;

namespace IxveLia.CCTV.Hikvision.Sdk;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NetDvrDeviceInfoV30
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public byte[] sSerialNumber;
    public byte byAlarmInPortNum;
    public byte byAlarmOutPortNum;
    public byte byDiskNum;
    public byte byDVRType;
    public byte byChanNum;
    public byte byStartChan;
    public byte byAudioChanNum;
    public byte byIPChanNum;
    public byte byZeroChanNum;
    // uint8 byMainProto / bySubProto
    public byte byMainProto;
    public byte bySubProto;
    public byte bySupport;
    public byte bySupport1;
    public byte bySupport2;
    public ushort wDevType;
    public byte bySupport3;
    public byte byMultiStreamProto;
    /// <summary>B1 — pierwszy kanał cyfrowy (np. 33).</summary>
    public byte byStartDChan;
    public byte byStartDTalkChan;
    /// <summary>
    /// High byte of the IP channel count; BuildChannels combines it with byIPChanNum.
    /// </summary>
    public byte byHighDChanNum;
    public byte bySupport4;
    public byte byLanguageType;
    public byte byVoiceInChanNum;
    public byte byStartVoiceInChanNo;
    public byte byRes3a;
    public byte byRes3b;
    public byte byMirrorChanNum;
    public ushort wStartMirrorChanNo;
    public byte byRes2a;
    public byte byRes2b;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NetDvrFindData
{
    /// <summary>
    /// The file name and card number are fixed-width inline strings of 100 and 32 characters.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
    public string sFileName;
    public NetDvrTime struStartTime;
    public NetDvrTime struStopTime;
    public uint dwFileSize;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string sCardNum;
    public byte byLocked;
    public byte byFileType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public byte[] byRes;
}

/// <summary>
/// Has no StructLayout attribute, so as a C# struct it uses the default sequential layout with
/// natural alignment rather than the 1-byte packing of the structs above.
/// </summary>
internal struct NetDvrPreviewInfo
{
    public int lChannel;
    public uint dwStreamType;
    public uint dwLinkMode;
    public nint hPlayWnd;
    public uint bBlocked;
    public uint bPassbackRecord;
    public byte byPreviewMode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] byStreamID;
    public byte byProtoType;
    public byte byRes1;
    public byte byVideoCodingType;
    public uint dwDisplayBufNum;
    public byte byNPQMode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 215)]
    public byte[] byRes;
}
