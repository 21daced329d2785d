/*
 * Converts between recorder time strings and DateTimeOffset. Parsing yields UTC, ToIsoUtc and
 * ToCompactUtc format in UTC with the invariant culture, and the day helpers give local-day bounds
 * in a chosen time zone.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace IxveLia.CCTV.Core.Time;

public static class HikvisionTime
{
    private static readonly Regex CompactUtc = new(
        @"^(?<y>\d{4})(?<m>\d{2})(?<d>\d{2})T(?<h>\d{2})(?<min>\d{2})(?<s>\d{2})Z$",
        RegexOptions.Compiled);

    public static DateTimeOffset ParseDeviceTime(string value)
    {
        value = value.Trim();
        // A string with an offset is shifted to UTC and one without is read as UTC, so 23:30+01:00
        // becomes 22:30Z; the compact pattern is tried only when this parse fails.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return parsed;

        var match = CompactUtc.Match(value);
        if (match.Success)
        {
            // Out-of-range parts such as month 13 pass the regex but make this constructor throw
            // ArgumentOutOfRangeException.
            return new DateTimeOffset(
                int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["h"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["min"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["s"].Value, CultureInfo.InvariantCulture),
                TimeSpan.Zero);
        }

        throw new FormatException("Nieobsługiwany format czasu Hikvision: " + value);
    }

    public static string ToIsoUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static string ToCompactUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    public static DateTimeOffset StartOfLocalDay(DateTime localDate, TimeZoneInfo tz)
    {
        // Unspecified kind lets GetUtcOffset read d as wall time in tz and lets the DateTimeOffset
        // constructor accept any offset, which a Local or Utc kind could reject.
        var d = DateTime.SpecifyKind(localDate.Date, DateTimeKind.Unspecified);
        return new DateTimeOffset(d, tz.GetUtcOffset(d));
    }

    public static DateTimeOffset EndOfLocalDay(DateTime localDate, TimeZoneInfo tz)
    {
        // One tick before the next midnight, taken with that midnight's own offset, so the end is
        // inclusive and a clock-change day is 23 or 25 hours long.
        return StartOfLocalDay(localDate.Date.AddDays(1), tz).AddTicks(-1);
    }
}
