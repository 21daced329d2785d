/*
 * Chooses the stream profile for multi-camera grids and the pacing of stream starts, favouring the
 * sub stream once four or more tiles share the screen.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Core.Live;

public static class LiveViewPolicy
{
    public const int DefaultMaxLivePerNvr = 16;
    public const int StaggerMilliseconds = 350;

    /// <summary>
    /// The checks run in order. Full screen, or a camera without a sub stream, gives Main even in a
    /// 9-tile grid. Otherwise a grid of 4 or more gives Sub, and a smaller grid gives Main only
    /// when the user asked for it; for example, a 2-tile grid without that request gives Sub.
    /// </summary>
    public static StreamProfile ProfileForGrid(int gridSize, CameraChannel camera, bool userRequestedMain, bool fullscreenSingle)
    {
        if (fullscreenSingle)
            return StreamProfile.Main;
        if (!camera.HasSubStream)
            return StreamProfile.Main;
        if (gridSize >= 4)
            return StreamProfile.Sub;
        if (!userRequestedMain)
            return StreamProfile.Sub;
        return StreamProfile.Main;
    }

    public static bool AllowMainStream(int gridSize, bool fullscreenSingle) =>
        fullscreenSingle || gridSize <= 1;

    public static int MaxSimultaneousStarts() => 1;

    public static string Describe(int gridSize, int activeCount)
    {
        if (gridSize >= 9)
            return $"Układ {gridSize}: tylko strumień pomocniczy (sub), łączenie po kolei ({activeCount} okien). Main HD wyłącznie na pełnym ekranie.";
        if (gridSize >= 4)
            return $"Układ {gridSize}: sub-stream, bez równoczesnego startu wszystkich RTSP.";
        return "Układ 1: dopuszczony strumień główny.";
    }
}
