/*
 * Holds an authenticated device session and runs each command over a new TCP connection to the
 * remembered remote endpoint. A single semaphore serialises the work, so one command at a time
 * queues, connects, sends and reads its reply. OpenCommandAsync closes the login connection on
 * first use and checks that the local address still matches the login one. It writes a signed
 * header and the payload, reads the response, rejects any status other than 1 and decrypts flagged
 * payloads when allowed. Live, playback and recording-search connections go back to the caller for
 * unacknowledged control sends. Logout and disposal cancel the tokens, then wait for the lock
 * before disposing the context.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;
/// <summary>An authenticated device session. Commands are serialised on it.</summary>
public sealed class HikSession : IAsyncDisposable {
 /// <summary>
 /// Holds the login connection until the first command or disposal swaps it to null and disposes
 /// it.
 /// </summary>
 private TcpClient? _client;
 /// <summary>
 /// Single-slot lock held through each whole command exchange and each control send; DisposeAsync
 /// also takes it so Context is not disposed while a command is using it.
 /// </summary>
 private readonly SemaphoreSlim _commands=new(1,1);
 internal SemaphoreSlim RecordingSearchGate{get;}=new(1,1);
 private readonly CancellationTokenSource _lifetime=new();
 /// <summary>
 /// Linked into every command deadline, so disposal cancels queued and in-flight commands, whereas
 /// cancelling _lifetime alone does not.
 /// </summary>
 private readonly CancellationTokenSource _closing=new();
 private int _disposed;
 /// <summary>
 /// Every command header embeds the local address, so commands refuse to send if a new connection
 /// binds a different one.
 /// </summary>
 private readonly IPAddress _loginLocalAddress;
 private readonly HikProtocolDiagnostics? _diagnostics;
 internal HikProtocolDiagnostics? Diagnostics=>_diagnostics;
 internal CancellationToken Lifetime=>_lifetime.Token;
 internal HikCommandContext Context{get;}
 internal IPEndPoint RemoteEndpoint{get;}
 internal HikSession(TcpClient client,uint id,uint protocol,HikDeviceInfo info,HikCommandContext context,HikProtocolDiagnostics? diagnostics=null){_client=client;SessionId=id;ProtocolVersion=protocol;DeviceInfo=info;Context=context;_diagnostics=diagnostics;RemoteEndpoint=(IPEndPoint)client.Client.RemoteEndPoint!;_loginLocalAddress=((IPEndPoint)client.Client.LocalEndPoint!).Address;}
 public uint SessionId{get;}
 public uint ProtocolVersion{get;}
 public HikDeviceInfo DeviceInfo{get;}
 public bool IsDisposed=>Volatile.Read(ref _disposed)!=0;
 public HikDeviceInfo GetDeviceInfo(){ObjectDisposedException.ThrowIf(IsDisposed,this);return DeviceInfo;}
 internal void TraceSelection(string variant,uint command)=>_diagnostics?.Emit("channels.select",command,variant,Stopwatch.GetTimestamp(),null,null,null,null,null,"binary-capability-policy");
 /// <summary>
 /// Labels used only in diagnostics; for example 0x30102 gives "playback-by-time", and any unlisted
 /// code gives "ordinary".
 /// </summary>
 private static string Variant(uint command)=>command switch{0x110154u=>"V40",0x110152u=>"V31",0x110010u=>"PICCFG-V30",0x10100u=>"logout",0x30000u=>"live-TCP",0x30102u=>"playback-by-time",0x111040u=>"recording-search-V40",_=>"ordinary"};
 internal async Task<HikResponseFrame> ExchangeAsync(uint command,ReadOnlyMemory<byte> payload,CancellationToken ct)
 {
  // Caps the response at 4 MiB here, while the connection openers below pass 64 KiB.
  const uint trackedCommandLimit=4*1024*1024;
  var opened=await OpenCommandAsync(command,payload,trackedCommandLimit,allowEncrypted:true,ct);
  // Only the response is returned, so the connection is disposed here whatever the command.
  opened.Client.Dispose();
  return opened.Response;
 }
 internal Task<(TcpClient Client,HikResponseFrame Response)> OpenLiveConnectionAsync(byte[] payload,CancellationToken ct)=>OpenCommandAsync(0x30000u,payload,64*1024,allowEncrypted:false,ct);
 /// <summary>
 /// The heartbeat is command 0x30006 with an empty payload, sent through the no-reply control path.
 /// </summary>
 internal Task SendLiveHeartbeatAsync(TcpClient client,CancellationToken ct)=>SendPlaybackControlAsync(client,0x30006u,ReadOnlyMemory<byte>.Empty,ct);
 internal Task<(TcpClient Client,HikResponseFrame Response)> OpenSearchConnectionAsync(byte[] payload,CancellationToken ct)=>OpenCommandAsync(0x111040u,payload,64*1024,allowEncrypted:false,ct);
 internal Task<(TcpClient Client,HikResponseFrame Response)> OpenPlaybackConnectionAsync(byte[] payload,CancellationToken ct)=>OpenCommandAsync(0x30102u,payload,64*1024,allowEncrypted:false,ct);
 internal async Task SendPlaybackControlAsync(TcpClient client,uint command,ReadOnlyMemory<byte> payload,CancellationToken ct)
 {
  // Writes on a caller-owned connection and reads nothing back, so finishing means only that the
  // bytes were written; the 15-second cap also covers waiting for the lock.
  using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,_closing.Token);
  linked.CancelAfter(TimeSpan.FromSeconds(15));
  await _commands.WaitAsync(linked.Token);
  try{
   ObjectDisposedException.ThrowIf(IsDisposed,this);
   long started=Stopwatch.GetTimestamp();
   var local=((IPEndPoint)client.Client.LocalEndPoint!).Address;
   if(!local.Equals(_loginLocalAddress))throw new IOException("Playback address changed.");
   byte[] header=HikCommandHeader.Create(command,payload.Length,local,Context.Mac,ProtocolVersion,
    SessionId,Context.Clock,Context.SignatureBase,Context.Key);
   await client.GetStream().WriteAsync(header,linked.Token);
   await client.GetStream().WriteAsync(payload,linked.Token);
   _diagnostics?.Emit(command==0x30006u?"live.heartbeat.sent":"playback.control.sent",command,
    "same-authenticated-TCP",started,header.Length,payload.Length,header.Length+payload.Length,outcome:"sent-without-reply; execution-not-acknowledged");
  }finally{_commands.Release();}
 }
 private async Task<(TcpClient Client,HikResponseFrame Response)> OpenCommandAsync(uint command,ReadOnlyMemory<byte> payload,
  uint limit,bool allowEncrypted,CancellationToken ct)
 {
  long started=Stopwatch.GetTimestamp();
  string variant=Variant(command);
  string phase="queue";
  void Emit(string p,int? header=null,int? body=null,long? request=null,uint? status=null,long? bytes=null,string? outcome=null)
   =>_diagnostics?.Emit(p,command,variant,started,header,body,request,status,bytes,outcome);
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct,_closing.Token);
  // One 15-second budget covers queueing, connecting, sending and reading the response together.
  deadline.CancelAfter(TimeSpan.FromSeconds(15));
  bool locked=false;
  // Created before the lock so the catch block can dispose it on any failure.
  var client=new TcpClient();
  try{
   Emit(phase);
   // locked is set only after acquisition, so finally never releases a slot it did not take.
   await _commands.WaitAsync(deadline.Token);locked=true;
   ObjectDisposedException.ThrowIf(IsDisposed,this);
   var oldClient=Interlocked.Exchange(ref _client,null);
   if(oldClient!=null){oldClient.Dispose();Emit("login-link.closed",outcome:"native-short-link-lifecycle");}
   phase="connect";Emit(phase,outcome:"separate-TCP");
   await client.ConnectAsync(RemoteEndpoint.Address,RemoteEndpoint.Port,deadline.Token);
   client.NoDelay=true;
   Emit("connect.complete");
   var local=((IPEndPoint)client.Client.LocalEndPoint!).Address;
   if(!local.Equals(_loginLocalAddress))
    throw new IOException("Local address changed since login; command was not sent.");
   byte[] header=HikCommandHeader.Create(command,payload.Length,local,Context.Mac,ProtocolVersion,
    SessionId,Context.Clock,Context.SignatureBase,Context.Key);
   bool ipv6=_loginLocalAddress.AddressFamily==AddressFamily.InterNetworkV6;
   // Header byte 5 must be nonzero exactly when the login address is IPv6; a mismatch aborts
   // before any byte is written.
   if((header[5]!=0)!=ipv6)
    throw new IOException("Command address layout differs from login; command was not sent.");
   string clock=Context.UsesMilliseconds?"GetTickCount-ms":"GetTickCount-seconds";
   // Reports the signature base as coming from the success response when metadata byte 73 has bit
   // 0x40 set, otherwise as zero.
   string signature=Context.DeviceMetadata.Length>73&&(Context.DeviceMetadata[73]&0x40)!=0?
    "success-response":"zero(no-binding)";
   Emit("request.ready",header.Length,payload.Length,header.Length+payload.Length,
    outcome:$"clock={clock};signatureBaseSource={signature};addressLayout=consistent");
   phase="send.header";
   await client.GetStream().WriteAsync(header,deadline.Token);Emit("send.header",bytes:header.Length);
   phase="send.payload";await client.GetStream().WriteAsync(payload,deadline.Token);Emit("send.payload",bytes:payload.Length);
   phase="receive.header";
   // The progress callback updates phase, so a later failure reports the last stage reached.
   var response=await HikFrameReader.ReadResponseAsync(client.GetStream(),limit,deadline.Token,(p,n)=>Emit(phase=p,bytes:n),(status,size,length)=>{Emit("response.header",header:size,body:(int)length,status:status);});
   Emit("response.complete",header:response.Header.HeaderLength,body:response.Payload.Length,status:response.Header.Status,bytes:response.Header.TotalLength);
   // The rejected payload is zeroed before HikCommandException carries the command, status and
   // phase.
   if(response.Header.Status!=1){CryptographicOperations.ZeroMemory(response.Payload);phase="response.status";throw new HikCommandException(command,response.Header.Status,phase,variant);}
   phase="response.decode";
   // Bit 0x01000000 of Word0C marks an encrypted payload, which is decrypted with AES-ECB under
   // the session key without padding; the ciphertext buffer is zeroed whether or not decryption
   // succeeds.
   if((response.Header.Word0C&0x0100_0000)!=0){
    var encrypted=response.Payload;
    try{
    if(!allowEncrypted)throw new NotSupportedException("Encrypted live acknowledgement is not reconstructed.");
    using var aes=Aes.Create();aes.Key=Context.Key;
    var plain=aes.DecryptEcb(response.Payload,PaddingMode.None);
    response=new HikResponseFrame(response.Header,plain);
    }finally{CryptographicOperations.ZeroMemory(encrypted);}
   }
   Emit("operation.complete",outcome:"success");
   // Connections for live, playback and recording search stay open, and the caller then owns
   // disposing them.
   if(command is not (0x30000u or 0x30102u or 0x111040u)){client.Dispose();Emit("connection.closed",outcome:"success");}
   return(client,response);
  }catch(Exception ex){Emit("operation.failed",outcome:ex is HikCommandException?"device-rejected":ex is OperationCanceledException?"cancelled-or-timeout":ex is CryptographicException?"cryptographic-error":ex is IOException?"io-error":"local-error");Emit(phase,outcome:"failed");client.Dispose();Emit("connection.closed",outcome:"failed-operation");throw;}
  finally{if(locked)_commands.Release();}
 }
 public async Task LogoutAsync(CancellationToken ct=default){if(IsDisposed)return;
  // Logout sends its command with ct plus _closing, so cancelling Lifetime first does not abort
  // it; disposal follows even if the exchange fails.
  _lifetime.Cancel();
  try{var response=await ExchangeAsync(0x10100u,ReadOnlyMemory<byte>.Empty,ct);
   CryptographicOperations.ZeroMemory(response.Payload);
  }finally{await DisposeAsync();}
 }
 /// <summary>
 /// Cancelling _closing first makes any command holding the lock fail and release it, so the wait
 /// below can finish before Context is disposed.
 /// </summary>
 public async ValueTask DisposeAsync(){Interlocked.Exchange(ref _disposed,1);_lifetime.Cancel();_closing.Cancel();Interlocked.Exchange(ref _client,null)?.Dispose();
  await _commands.WaitAsync();
  try{Context.Dispose();}finally{_commands.Release();}}
}
