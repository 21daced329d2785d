/*
 * Loads libVLC lazily, once per process, from a libvlc subfolder that matches the process bitness,
 * and exposes the shared LibVLC instance. Ensure runs under a lock. On failure it records the
 * message in InitError and leaves the instance null, so every later Ensure call, including each
 * read of Instance, tries again.
 */
using System.IO;
using LibVLCSharp.Shared;

namespace IxveLia.CCTV.Streaming;

/// <summary>Inicjalizacja libVLC (DLL w katalogu wyjściowym pakietu VideoLAN.LibVLC.Windows).</summary>
public static class VlcRuntime
{
    private static readonly object Gate = new();
    private static LibVLC? _lib;

    public static bool Available { get; private set; }
    public static string? InitError { get; private set; }
    public static LibVLC? Instance
    {
        get
        {
            Ensure();
            return _lib;
        }
    }

    public static void Ensure()
    {
        lock (Gate)
        {
            if (_lib != null)
            {
                return;
            }

            try
            {
                // libVLC z wtyczkami leży w libvlc/win-x64 lub libvlc/win-x86, zależnie od bitowości procesu.
                var platform = Environment.Is64BitProcess ? "win-x64" : "win-x86";
                var libDir = Path.Combine(AppContext.BaseDirectory, "libvlc", platform);
                // Checking for libvlc.dll up front means a missing deployment is reported through
                // InitError together with the searched path.
                if (!Directory.Exists(libDir) ||
                    !File.Exists(Path.Combine(libDir, "libvlc.dll")))
                {
                    throw new DirectoryNotFoundException(
                        "Brak LibVLC w " + libDir);
                }

                LibVLCSharp.Shared.Core.Initialize(libDir);

                // These are process-wide defaults; RtspPlayerController also sets caching and
                // transport options on each media it plays.
                _lib = new LibVLC(
                    "--no-video-title-show",
                    "--quiet",
                    "--rtsp-tcp",
                    "--network-caching=400",
                    "--live-caching=300");
                Available = true;
                InitError = null;
            }
            catch (Exception ex)
            {
                InitError = ex.Message;
                Available = false;
            }
        }
    }
}
