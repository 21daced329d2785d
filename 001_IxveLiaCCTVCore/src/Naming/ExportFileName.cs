/*
 * Builds an export file name from location, camera and the window in the machine's local time.
 * Sanitize removes all whitespace, swaps invalid file-name characters for underscores, and falls
 * back to a fixed name when nothing is left.
 */
using System.Text.RegularExpressions;

namespace IxveLia.CCTV.Core.Naming;

public static class ExportFileName
{
    public static string Build(string location, string camera, DateTimeOffset start, DateTimeOffset end)
    {
        var safeLocation = Sanitize(location);
        var safeCamera = Sanitize(camera);
        var localStart = start.ToLocalTime();
        var localEnd = end.ToLocalTime();
        // Only the start's date goes into the name, so a window that crosses local midnight, such
        // as 23:50:00 to 00:10:00, names the start day followed by _23-50-00_00-10-00.
        var (dayStart, timeStart) = (localStart.ToString("yyyy-MM-dd"), localStart.ToString("HH-mm-ss"));
        var timeEnd = localEnd.ToString("HH-mm-ss");
        return $"{safeLocation}_{safeCamera}_{dayStart}_{timeStart}_{timeEnd}.mp4";
    }

    public static string Sanitize(string value)
    {
        var clean = Regex.Replace(value.Trim(), @"\s+", "");
        foreach (var ch in Path.GetInvalidFileNameChars())
            clean = clean.Replace(ch, '_');
        return string.IsNullOrWhiteSpace(clean) ? "kamera" : clean;
    }
}
