/*
 * Implements a board connection over one recorder client. ConnectAsync must succeed first, or the
 * other calls throw. ReadJpegsAsync then opens a live view per channel, reports it as opened,
 * passes traffic and audio to whichever observers are set at that moment, and decodes the media to
 * JPEG through ffmpeg. LiveFailure turns the exceptions a receiver can throw into the text a tile
 * shows.
 */
using System.IO;
using System.Runtime.CompilerServices;
using IxveLia.CCTV.Core.Models;
using IxveLia.HikProtocol;
using IxveLia.HikProtocol.Media;

namespace EvteVik.Desktop.ViewModels.Protocol;

/// <summary>The board's default live connection: one TCP 8000 session to the recorder, live views
/// decoded to JPEG by ffmpeg, and the traffic, opened and audio observers fed from each live view.</summary>
public sealed class ProtocolLiveConnection(NvrDevice device) : ILiveConnection
{
    /// <summary>
    /// Null until ConnectAsync succeeds, and null again after DisposeAsync.
    /// </summary>
    private HikNvrClient? _client;
    /// <summary>
    /// Observers are read at each event, so replacing one takes effect for streams already running.
    /// </summary>
    private Action<int, double>? _traffic;
    private Action<int>? _opened;
    private Action<int, HikAudioFrame>? _audio;

    private HikNvrClient Client => _client ?? throw new InvalidOperationException("Najpierw połącz rejestrator.");

    public async Task ConnectAsync(char[] password, CancellationToken ct)
    {
        // Allows up to 16 concurrent streams on the device's SDK port.
        var client = new HikNvrClient(new HikNvrOptions(device.Host, device.Username) { Port = device.SdkPort, MaximumConcurrentStreams = 16 });
        // A failed connection disposes its client and rethrows, leaving _client unchanged.
        try { await client.ConnectAsync(password, ct); }
        catch { await client.DisposeAsync(); throw; }
        _client = client;
    }

    public Task<IReadOnlyList<HikChannel>> GetChannelsAsync(CancellationToken ct) => Client.GetChannelsAsync(ct);

    public async IAsyncEnumerable<byte[]> ReadJpegsAsync(int channel, HikStreamKind kind, [EnumeratorCancellation] CancellationToken ct)
    {
        // The live view is disposed when enumeration ends, fails or is abandoned.
        await using var live = await Client.StartLiveViewAsync(channel, kind, ct);
        _opened?.Invoke(channel);
        var options = new HikStreamingOptions
        {
            Traffic = new Progress<HikStreamTraffic>(t => _traffic?.Invoke(channel, t.BitsPerSecond / 1_000_000)),
            Audio = frame => _audio?.Invoke(channel, frame)
        };
        // Runs ffmpeg from the PATH without hardware acceleration. It scales the main stream to
        // 1280 pixels wide and other streams to 640, and shows at most 10 frames per second.
        await foreach (var jpeg in new HikFfmpegDecoder("ffmpeg", false).DecodeJpegAsync(live.ReadMediaAsync(options, ct), kind == HikStreamKind.Main ? 1280 : 640, 10, ct))
            yield return jpeg;
    }

    public void SetTrafficObserver(Action<int, double> observer) => _traffic = observer;
    public void SetOpenedObserver(Action<int>? observer) => _opened = observer;
    public void SetAudioObserver(Action<int, HikAudioFrame>? observer) => _audio = observer;

    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange hands the client to only one caller, so repeated or concurrent
        // disposal disposes it once.
        if (Interlocked.Exchange(ref _client, null) is { } client) await client.DisposeAsync();
    }
}

/// <summary>The text a tile shows when its receiver fails.</summary>
public static class LiveFailure
{
    /// <summary>
    /// Arms are tried in order, so the two specific device statuses must stay before the general
    /// HikCommandException arm. A Win32Exception is reported as the ffmpeg program not being found.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        HikAuthenticationException => "Logowanie odrzucone przez rejestrator",
        HikCommandException { DeviceStatus: 0x1E } => "Sesja odrzucona przez rejestrator (0x1E)",
        HikCommandException { DeviceStatus: 57 } => "Strumień niedostępny w rejestratorze (status 57)",
        HikCommandException command => $"Rejestrator odrzucił podgląd (status 0x{command.DeviceStatus:X})",
        TimeoutException => "Brak obrazu — rejestrator nie odpowiada",
        System.ComponentModel.Win32Exception => "Nie znaleziono programu ffmpeg — zainstaluj go i dodaj do PATH",
        InvalidDataException => "Nieobsługiwany lub uszkodzony strumień wideo",
        IOException or System.Net.Sockets.SocketException => "Połączenie z rejestratorem zostało przerwane",
        _ => "Błąd odbioru obrazu: " + ex.Message
    };
}
