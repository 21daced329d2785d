/*
 * Wraps one archive playback connection. Control commands pass through a single-slot semaphore so
 * they never interleave on the socket, while media is read by an inner reader bound to the current
 * TcpClient. A seek sends the same command DisposeAsync sends, drops the old media reader, and
 * opens a fresh connection from the new position to the original end. It then sends that
 * connection the command StartAsync uses. Reading, seeking and disposal coordinate through the
 * _reading and _disposed flags. A failed reopen marks the stream disposed and fires Release once.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace IxveLia.HikProtocol;

public sealed class HikPlaybackStream : IAsyncDisposable{
    /// <summary>
    /// Every path swaps this to null before invoking it, so it runs at most once across a failed
    /// seek and disposal.
    /// </summary>
    internal Action? Release;
    private readonly HikSession _session;
    private TcpClient _client;
    private HikLiveStream _media;
    private readonly int _channel;
    /// <summary>
    /// _reading is 0 when idle, 1 while ReadMediaAsync runs and 2 while SeekAsync holds it; _writes
    /// serialises every control send and the client/media swap.
    /// </summary>
    private readonly HikNvrTime _from, _to;private int _disposed,_reading;private readonly SemaphoreSlim _writes=new(1,1);
    internal HikPlaybackStream(HikSession session,TcpClient client,int channel,HikNvrTime from,HikNvrTime to){_session=session;_client=client;_channel=channel;_from=from;_to=to;_media=new(client,session.Lifetime,0,session.Diagnostics);}
    internal Task StartAsync(CancellationToken ct)=>Control(0x30103,new byte[4],ct);
    /// <summary>
    /// Each send is bounded by the caller's token, the session lifetime and a 5-second cap, and the
    /// cap includes time spent waiting for the semaphore.
    /// </summary>
    private async Task Control(uint command,ReadOnlyMemory<byte> payload,CancellationToken ct){
        using var bound=CancellationTokenSource.CreateLinkedTokenSource(ct,_session.Lifetime);
        bound.CancelAfter(TimeSpan.FromSeconds(5));
        await _writes.WaitAsync(bound.Token).ConfigureAwait(false);
        try{ObjectDisposedException.ThrowIf(_disposed!=0,this);await _session.SendPlaybackControlAsync(_client,command,payload,bound.Token).ConfigureAwait(false);}
        finally{_writes.Release();}
    }
    public async Task SeekAsync(HikNvrTime position,CancellationToken ct=default){
        // The range is half-open: a position equal to _from is accepted, one equal to _to is
        // rejected.
        if(position.Value<_from.Value||position.Value>=_to.Value)throw new ArgumentOutOfRangeException(nameof(position));
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct,_session.Lifetime);deadline.CancelAfter(TimeSpan.FromSeconds(15));ct=deadline.Token;
        await _writes.WaitAsync(ct).ConfigureAwait(false);bool ownsReader=false;
        try{
            ObjectDisposedException.ThrowIf(_disposed!=0,this);
            // A seek refuses to run while a reader is active, because the media reader it replaces
            // is disposed here.
            if(Interlocked.CompareExchange(ref _reading,2,0)!=0)throw new InvalidOperationException("Stop/dispose the media reader before seeking.");
            ownsReader=true;
            await _session.SendPlaybackControlAsync(_client,0x30104,new byte[4],ct).ConfigureAwait(false);
            await _media.DisposeAsync().ConfigureAwait(false);
            (TcpClient Client,HikResponseFrame Response) reopened;
            // A reopen that fails or times out leaves no media either, so the stream is marked disposed and released here too.
            try{reopened=await _session.OpenPlaybackConnectionAsync(HikPlaybackCodec.Start(_channel,position,_to),ct).ConfigureAwait(false);}
            catch{Interlocked.Exchange(ref _disposed,1);Interlocked.Exchange(ref Release,null)?.Invoke();throw;}
            var (replacement,ack)=reopened;
            try{
                // Acknowledgements shorter than 28 bytes are rejected before the new connection is
                // started; the payload is zeroed afterwards either way.
                if(ack.Payload.Length<28)throw new InvalidDataException("Short seek/reopen acknowledgement.");
                await _session.SendPlaybackControlAsync(replacement,0x30103,new byte[4],ct).ConfigureAwait(false);
                _client=replacement;_media=new(_client,_session.Lifetime,0,_session.Diagnostics);
            }catch{
                replacement.Dispose();Interlocked.Exchange(ref _disposed,1);
                Interlocked.Exchange(ref Release,null)?.Invoke();throw;
            }finally{CryptographicOperations.ZeroMemory(ack.Payload);}
        }finally{
            if(ownsReader)Interlocked.Exchange(ref _reading,0);
            _writes.Release();
        }
    }
    public Task PauseAsync(CancellationToken ct=default)=>Control(0x30107,new byte[4],ct);
    public Task ResumeAsync(CancellationToken ct=default)=>Control(0x30108,new byte[4],ct);
    public async IAsyncEnumerable<HikMediaUnit> ReadMediaAsync([EnumeratorCancellation] CancellationToken ct=default){
        if(Interlocked.Exchange(ref _reading,1)!=0)throw new InvalidOperationException("Playback media can have only one reader.");
        try{
            // The heartbeat shares the reader's token; its failure surfaces only after the media
            // ends, and only if it has faulted by then.
            Task heartbeat=KeepAlive(ct);
            await foreach(var unit in _media.ReadMediaAsync(null,ct).ConfigureAwait(false))yield return unit;
            if(heartbeat.IsFaulted)await heartbeat.ConfigureAwait(false);
        }finally{await DisposeAsync().ConfigureAwait(false);Interlocked.Exchange(ref _reading,0);}
    }
    public async Task<HikCaptureResult> CaptureAsync(Stream output,TimeSpan duration,CancellationToken ct=default){
        if(duration<=TimeSpan.Zero||duration>TimeSpan.FromSeconds(10))throw new ArgumentOutOfRangeException(nameof(duration));
        // Only the local stop token carries the duration timer; writes to output use the caller's
        // token, so the timer cannot cancel a write.
        using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);stop.CancelAfter(duration);
        long bytes=0,packets=0;var watch=Stopwatch.StartNew();string completion="archive-end";
        try{
            await foreach(var unit in ReadMediaAsync(stop.Token).ConfigureAwait(false)){
                // Example: with 60 MiB already written, a 5 MiB unit would bring the total to 65
                // MiB, so it throws before that unit is written.
                if(bytes+unit.Data.Length>64L*1024*1024)throw new InvalidDataException("Playback capture exceeds 64 MiB.");
                await output.WriteAsync(unit.Data,ct).ConfigureAwait(false);bytes+=unit.Data.Length;packets++;
            }
        }catch(OperationCanceledException) when(!ct.IsCancellationRequested){completion="duration-reached";}
        // An empty capture is an error even when the duration simply elapsed.
        if(bytes==0)throw new InvalidDataException("No archive media received.");
        return new(bytes,packets,"Native archive data; probe container/codec before use",0,bytes,watch.Elapsed.TotalMilliseconds,completion,false);
    }
    private async Task KeepAlive(CancellationToken ct){
        // Every 5 seconds a keep-alive goes through Control, so it shares the write lock and its
        // 5-second cap.
        using var timer=new PeriodicTimer(TimeSpan.FromSeconds(5));
        while(await timer.WaitForNextTickAsync(ct))await Control(0x30109,new byte[4],ct).ConfigureAwait(false);
    }
    public async ValueTask DisposeAsync(){
        // Only the first call proceeds; later calls return at once, even while the first is still
        // running.
        if(Interlocked.Exchange(ref _disposed,1)!=0)return;
        await _writes.WaitAsync().ConfigureAwait(false);
        // The closing command is best-effort with a 1-second limit; the listed I/O, socket,
        // disposal and cancellation errors are swallowed so the media reader is still disposed.
        try{if(_client.Connected){try{using var t=new CancellationTokenSource(TimeSpan.FromSeconds(1));await _session.SendPlaybackControlAsync(_client,0x30104,new byte[4],t.Token).ConfigureAwait(false);}catch(Exception ex) when(ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException){}}await _media.DisposeAsync().ConfigureAwait(false);}
        finally{_writes.Release();Interlocked.Exchange(ref Release,null)?.Invoke();}
    }
}
