/*
 * Adds credentials and a starttime/endtime window in compact UTC to a recorder playback URI, and
 * keeps any other query parameters.
 */
using IxveLia.CCTV.Core.Time;

namespace IxveLia.CCTV.Core.Playback;

public static class PlaybackUri
{
    public static Uri WithWindow(string playbackUri, DateTimeOffset startUtc, DateTimeOffset endUtc, string username, string password)
    {
        var builder = new UriBuilder(playbackUri);
        // User info already in the URI wins; username and password are added only when none is
        // present.
        if (string.IsNullOrEmpty(builder.UserName))
        {
            builder.UserName = Uri.EscapeDataString(username);
            builder.Password = Uri.EscapeDataString(password);
        }

        // Keys are unescaped and compared case-insensitively, so an existing StartTime is
        // replaced, while values stay as received. Pairs without '=' are dropped, and a repeated
        // key makes ToDictionary throw.
        var query = (builder.Query ?? "").TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p[1], StringComparer.OrdinalIgnoreCase);
        query["starttime"] = HikvisionTime.ToCompactUtc(startUtc);
        query["endtime"] = HikvisionTime.ToCompactUtc(endUtc);
        builder.Query = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + kv.Value));
        return builder.Uri;
    }
}
