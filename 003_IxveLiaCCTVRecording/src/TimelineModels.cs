/*
 * Splits one day into fixed-length buckets marked by whether any recording segment overlaps them,
 * and finds the segment to play at an instant.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Recording;

public sealed class TimelineBucket
{
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset End { get; init; }
    public bool HasRecording { get; init; }
}

public static class RecordingTimeline
{
    public static IReadOnlyList<TimelineBucket> BuildDay(
        IEnumerable<RecordingSegment> segments,
        DateTimeOffset dayStart,
        TimeSpan bucket)
    {
        var end = dayStart.AddDays(1);
        var list = new List<TimelineBucket>();
        for (var t = dayStart; t < end; t += bucket)
        {
            var e = t + bucket;
            // Strict comparisons mean a segment ending exactly at t or starting exactly at e does
            // not mark this bucket.
            var has = segments.Any(s => s.StartUtc < e && s.EndUtc > t);
            list.Add(new TimelineBucket { Start = t, End = e, HasRecording = has });
        }

        return list;
    }

    /// <summary>
    /// Falls back to the earliest segment starting after instant, or null when there is none.
    /// </summary>
    public static RecordingSegment? FindAt(IEnumerable<RecordingSegment> segments, DateTimeOffset instant) =>
        segments.FirstOrDefault(s => instant >= s.StartUtc && instant <= s.EndUtc)
        ?? segments.Where(s => s.StartUtc >= instant).OrderBy(s => s.StartUtc).FirstOrDefault();
}
