/*
 * Settings for HikNvrClient, which rejects blank Host and stream limits outside 1–16.
 */
namespace IxveLia.HikProtocol;

public sealed record HikNvrOptions(string Host, string Username)
{
    public int Port { get; init; } = 8000;
    public int MaximumConcurrentStreams { get; init; } = 4;
    public HikProtocolDiagnostics? Diagnostics { get; init; }
}
