/*
 * Protocol events carry per-command timing plus optional sizes and an outcome, and are emitted to
 * a caller-supplied sink; device failures surface as an IOException that carries the command and
 * status.
 */
namespace IxveLia.HikProtocol;

public sealed record HikProtocolEvent(string Phase,uint Command,string Variant,double ElapsedMilliseconds,int? HeaderLength=null,int? PayloadLength=null,long? RequestLength=null,uint? Status=null,long? Bytes=null,string? Outcome=null,long? Frames=null);
public sealed class HikProtocolDiagnostics(Action<HikProtocolEvent> sink){
 internal void Emit(string phase,uint command,string variant,long started,int? header=null,int? payload=null,long? request=null,uint? status=null,long? bytes=null,string? outcome=null,long? frames=null){
  // Elapsed time is measured from a Stopwatch timestamp supplied by the caller, and any exception
  // thrown by the sink is swallowed.
  try{sink(new(phase,command,variant,System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,header,payload,request,status,bytes,outcome,frames));}catch{}
 }
}
public sealed class HikCommandException(uint command,uint status,string phase,string variant):System.IO.IOException($"Command {command} returned status 0x{status:X8}"){public uint Command{get;}=command;public uint DeviceStatus{get;}=status;public string Phase{get;}=phase;public string Variant{get;}=variant;}
