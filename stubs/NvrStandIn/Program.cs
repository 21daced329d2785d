// Stand-in recorder (a device this machine lacks): serves the TCP 8000 protocol and ISAPI over HTTP on
// loopback only. Usage: NvrStandIn HOST PORT USER PASSWORD [HTTP_PORT]
using NvrStandIn;

if (args.Length is < 4 or > 5)
{
    Console.Error.WriteLine("Usage: NvrStandIn HOST PORT USER PASSWORD [HTTP_PORT]");
    return 2;
}
await using var recorder = StandInRecorder.Start(args[0], int.Parse(args[1]), args[2], args[3], args.Length == 5 ? int.Parse(args[4]) : null);
Console.WriteLine($"Stand-in recorder on {args[0]}:{recorder.Port} (TCP 8000 protocol)" + (recorder.HttpPort is { } http ? $", ISAPI on http://{args[0]}:{http}/" : "") + ". Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
