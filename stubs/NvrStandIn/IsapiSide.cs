namespace NvrStandIn;

public sealed partial class StandInRecorder
{
    public int? HttpPort { get; private set; }
    void StartIsapi(System.Net.IPAddress address, int port) { }
    void StopIsapi() { }
}
