using System.Runtime.CompilerServices;
using IxveLia.CCTV.Core.Security;
using IxveLia.HikProtocol;

namespace EvteVik.Desktop.Services;

/// <summary>
/// Reads the requested live stream. If the device rejects starting the main stream
/// as unsupported before any data arrived, the substream is opened instead; once the
/// substream delivers data, later main stream requests go straight to the substream.
/// </summary>
public sealed class LiveStreamPolicy
{
    /// <summary>
    /// Set only after a downgraded substream has produced data, so a failed substream attempt never
    /// makes later main requests skip the main stream.
    /// </summary>
    public bool MainOnly { get; private set; }

    public async IAsyncEnumerable<byte[]> ReadAsync(Func<HikStreamKind, IAsyncEnumerable<byte[]>> open,
        HikStreamKind requested, Action<HikStreamKind, bool> selected,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var actual = requested == HikStreamKind.Main && MainOnly ? HikStreamKind.Sub : requested;
        var downgraded = requested == HikStreamKind.Main && actual == HikStreamKind.Sub;
        while (true)
        {
            selected(actual, downgraded);
            var produced = false;
            HikCommandException? unsupported = null;
            await using var e = open(actual).GetAsyncEnumerator(ct);
            while (true)
            {
                bool hasNext;
                // Only the first failure of a main request before any data counts as unsupported;
                // any other exception, or one after data or cancellation, propagates.
                try { hasNext = await e.MoveNextAsync(); }
                catch (HikCommandException ex) when (!ct.IsCancellationRequested && actual == HikStreamKind.Main &&
                    requested == HikStreamKind.Main && !produced && ex.Command == 0x30000u &&
                    ex.DeviceStatus == 57u)
                {
                    unsupported = ex;
                    break;
                }

                if (!hasNext) break;
                // A substream that opens but yields nothing does not set MainOnly.
                if (downgraded) MainOnly = true;
                produced = true;
                yield return e.Current;
            }

            // Normal end or a yield break from the consumer stops here; only the unsupported case
            // loops once more, now on the substream.
            if (unsupported is null) yield break;
            actual = HikStreamKind.Sub;
            downgraded = true;
        }
    }
}
