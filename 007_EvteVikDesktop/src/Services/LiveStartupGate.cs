/*
 * Limits how many live streams can be starting at once and spaces successive starts by at least an
 * interval, 100 ms by default. Each slot is held until its returned lease is disposed.
 */
using System.Diagnostics;

namespace EvteVik.Desktop.Services;

public sealed class LiveStartupGate
{
    private readonly SemaphoreSlim _slots, _spacing;
    private readonly TimeSpan _interval;
    private long _last;

    public LiveStartupGate(int maximum = 4, TimeSpan? spacing = null)
    {
        _slots = new(maximum, maximum);
        _spacing = new(1, 1);
        _interval = spacing ?? TimeSpan.FromMilliseconds(100);
    }

    public async Task<IDisposable> EnterAsync(CancellationToken ct)
    {
        await _slots.WaitAsync(ct);
        try
        {
            // This semaphore serialises the timestamp check, so two callers cannot both pass the
            // same interval.
            await _spacing.WaitAsync(ct);
            try
            {
                if (_last != 0)
                {
                    var remaining = _interval - Stopwatch.GetElapsedTime(_last);
                    if (remaining > TimeSpan.Zero) await Task.Delay(remaining, ct);
                }
                _last = Stopwatch.GetTimestamp();
            }
            finally { _spacing.Release(); }
            return new Lease(_slots);
        }
        catch
        {
            // If a wait is cancelled after the slot was taken, the slot is returned here because
            // no lease exists yet.
            _slots.Release();
            throw;
        }
    }

    public static IEnumerable<T> Interleave<T, TKey>(IEnumerable<T> values, Func<T, TKey> group)
    {
        // Yields round-robin across the groups. For example, A1, A2, B1 yields A1, B1, A2.
        var groups = values.GroupBy(group).Select(g => new Queue<T>(g)).ToArray();
        while (groups.Any(g => g.Count > 0)) foreach (var g in groups) if (g.TryDequeue(out var v)) yield return v;
    }

    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private int _released;
        /// <summary>
        /// Repeated Dispose calls release the slot only once.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release(); }
    }
}
