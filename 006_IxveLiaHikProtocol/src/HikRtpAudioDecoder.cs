/*
 * Converts G.711 RTP packets (types 0 and 8) to 8 kHz mono 16-bit PCM, but only after the stream
 * proves continuous.
 */
using System.Buffers.Binary;
namespace IxveLia.HikProtocol;
public sealed record HikAudioFrame(string Codec,int SampleRate,int Channels,byte[]Pcm16);
internal sealed class HikRtpAudioDecoder{private (byte,uint,byte)?_track;private ushort _sequence;private uint _timestamp;private int _samples,_consistent;
/// <summary>
/// _consistent grows when channel, source and type match, sequence rises by one and timestamp by
/// the previous payload length; any break resets it to 1, so the first two packets of a run return
/// null.
/// </summary>
internal HikAudioFrame? Push(HikRtpPacket p){if((p.PayloadType is not(0or 8))||p.Payload.Length<1||p.Payload.Length>4000)return null;var t=(p.Channel,p.Source,p.PayloadType);_consistent=_track is {}old
&&old==t&&p.Sequence==(ushort)(_sequence+1)&&p.Timestamp==unchecked(_timestamp+(uint)_samples)?_consistent+1:1;_track=t;_sequence=p.Sequence;_timestamp=p.Timestamp;_samples=p.Payload.Length;if(_consistent<3)return null;
// Each byte expands to one little-endian 16-bit sample, doubling the size.
var pcm=new byte[p.Payload.Length*2];for(int i=0;i<p.Payload.Length;i++)BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i*2),Decode(p.Payload[i],p.PayloadType==8));
return new HikAudioFrame(p.PayloadType==8?"G.711 A-law":"G.711 μ-law",8000,1,pcm);}internal static short Decode(byte value,bool alaw){if(alaw){int v=value^0x55,e=(v>>4)&7,m=(v&0xF)<<4;m=e==0?m+8:(m+0x108)<<(e-1);return(short)((v&0x80)!=0?m:-m);}int u=~value&255;int y=((u&0x0F)<<3)+0x84<<((u>>4)&7);return(short)((u&0x80)!=0?0x84-y:y-0x84);}}
