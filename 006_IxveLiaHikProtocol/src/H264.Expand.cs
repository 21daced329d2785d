/*
 * Declares the record type for one media unit: codec, bytes, RTP timestamp, key-frame flag.
 */
namespace IxveLia.HikProtocol;
public sealed record HikMediaUnit(HikMediaCodec Codec,ReadOnlyMemory<byte> Data,uint RtpTimestamp,bool KeyFrame);
