/*
 * Wraps one libVLC MediaPlayer and turns its events into a Status string and a StateChanged
 * notification. Attach must be called first, because the playback methods do nothing without a
 * player. Play builds per-media options for live RTSP or HTTP sources, and PlayFileOrUri plays
 * recordings with longer buffering. The _archive flag that each of them sets decides which label
 * OnPlaying shows. The Stop, error, end and stopped paths all write Status, which hosts read to
 * render their overlay.
 */
using IxveLia.CCTV.Core.Models;
using LibVLCSharp.Shared;

namespace IxveLia.CCTV.Streaming;

/// <summary>Odtwarzanie RTSP przez libVLC (LibVLCSharp.WPF).</summary>
public sealed class RtspPlayerController : IDisposable
{
    public MediaPlayer? Player { get; private set; }

    public event EventHandler? StateChanged;

    public void Attach(MediaPlayer player)
    {
        // Unhooks the previous player so its events stop changing this controller's Status.
        Detach();
        Player = player;
        player.Playing += OnPlaying;
        player.EncounteredError += OnError;
        player.EndReached += OnEnd;
        player.Stopped += OnStopped;
    }

    /// <summary>
    /// Odtwarza strumień RTSP lub HTTP/HTTPS (np. nagranie podawane przez lokalny serwer).
    /// </summary>
    public void Play(Uri rtsp, RtspTransport transport, bool lowBandwidth = false)
    {
        if (Player == null || VlcRuntime.Instance == null)
        {
            Status = "Biblioteka VLC niedostępna";
            StateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        Status = "Łączenie…";
        StateChanged?.Invoke(this, EventArgs.Empty);

        // Buffering in milliseconds: 200 in low-bandwidth mode, otherwise 400, applied to both
        // network and live caching.
        var cache = lowBandwidth ? 200 : 400;
        // True for http and https schemes, such as a loopback proxy URL. Any other scheme is
        // treated as RTSP and gets an explicit transport option; for example, RtspTransport.Tcp
        // adds ":rtsp-tcp".
        var isLive = rtsp.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        var options = new List<string>
        {
            $":network-caching={cache}",
            $":live-caching={cache}"
        };

        if (isLive)
        {
            options.Add(":http-reconnect");
            options.Add(":demux=avformat");
        }
        else
        {
            options.Add(transport == RtspTransport.Tcp ? ":rtsp-tcp" : ":rtsp-udp");
        }

        // Trades quality for decode load by dropping audio, skipping the loop filter and dropping
        // late frames.
        if (lowBandwidth)
        {
            options.Add(":no-audio");
            options.Add(":avcodec-skiploopfilter=4");
            options.Add(":drop-late-frames");
            options.Add(":skip-frames");
        }

        using var media = new Media(
            VlcRuntime.Instance,
            rtsp.AbsoluteUri,
            FromType.FromLocation);
        foreach (var opt in options)
        {
            media.AddOption(opt);
        }

        // Cleared before starting so that OnPlaying reports live playback rather than archive.
        _archive = false;
        Player.Play(media);
    }

    /// <summary>
    /// Odtwarza lokalny plik lub dowolny URI (np. nagranie z rejestratora).
    /// </summary>
    public void PlayFileOrUri(Uri uri)
    {
        // Unlike Play, a missing player or library leaves Status unchanged here.
        if (Player == null || VlcRuntime.Instance == null)
        {
            return;
        }

        using var media = new Media(
            VlcRuntime.Instance,
            uri.AbsoluteUri,
            FromType.FromLocation);
        // VOD nadaje się do dłuższego buforowania niż RTSP.
        media.AddOption(":network-caching=800");

        // Unlike Play, Status is set only after playback starts; OnPlaying keeps the archive label.
        _archive = true;
        Player.Play(media);
        Status = "Odtwarzanie archiwum";
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        try
        {
            Player?.Stop();
        }
        catch
        {
            // ignore
        }

        Status = "Zatrzymano";
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        if (Player == null)
        {
            return;
        }

        Player.Pause();
    }

    public void SetRate(float rate)
    {
        if (Player == null)
        {
            return;
        }

        Player.SetRate(rate);
    }

    /// <summary>
    /// Zapisuje bieżącą klatkę wideo do pliku przez libVLC.
    /// </summary>
    public bool Snapshot(string path)
    {
        if (Player == null)
        {
            return false;
        }

        // Output 0 is the first video output, and zero width and height keep the source size.
        return Player.TakeSnapshot(0, path, 0, 0);
    }

    public bool IsPlaying => Player?.IsPlaying ?? false;

    public string Status { get; set; } = "Brak sygnału";

    private bool _archive;

    private void OnPlaying(object? sender, EventArgs e)
    {
        Status = _archive ? "Odtwarzanie archiwum" : "Na żywo";
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnError(object? sender, EventArgs e)
    {
        Status = "Utrata sygnału";
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnEnd(object? sender, EventArgs e)
    {
        Status = "Koniec";
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnStopped(object? sender, EventArgs e)
    {
        // A Stopped event that follows an error keeps the signal-loss label instead of overwriting
        // it.
        if (Status != "Utrata sygnału")
        {
            Status = "Zatrzymano";
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Detach()
    {
        if (Player == null)
        {
            return;
        }

        Player.Playing -= OnPlaying;
        Player.EncounteredError -= OnError;
        Player.EndReached -= OnEnd;
        Player.Stopped -= OnStopped;
    }

    public void Dispose()
    {
        // Detaching first means events raised while the player stops no longer reach this
        // controller.
        Detach();
        try
        {
            Player?.Stop();
        }
        catch
        {
            // ignore
        }

        Player?.Dispose();
        Player = null;
    }
}
