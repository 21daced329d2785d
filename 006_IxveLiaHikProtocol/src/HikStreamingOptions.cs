/*
 * Carries traffic and audio callbacks plus idle and byte-rate limits that Validate range-checks.
 */
namespace IxveLia.HikProtocol;

public sealed record HikStreamTraffic(long BytesReceived, double BitsPerSecond);

public sealed record HikStreamingOptions
{
    public IProgress<HikStreamTraffic>? Traffic { get; init; }
    public Action<HikAudioFrame>? Audio { get; init; }
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public long MaximumBytesPerSecond { get; init; } = 32 * 1024 * 1024;

    internal void Validate()
    {
        // Zero or negative timeouts fail, as does anything over one minute; exactly one minute
        // passes.
        if (IdleTimeout <= TimeSpan.Zero || IdleTimeout > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(IdleTimeout));
        // Both bounds are inclusive: 65535 and 268435456 bytes per second pass.
        if (MaximumBytesPerSecond is < 65535 or > 256 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(MaximumBytesPerSecond));
    }
}
