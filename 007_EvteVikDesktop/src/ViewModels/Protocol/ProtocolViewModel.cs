/*
 * A WPF view model for a network video recorder client: it connects and lists channels, shows live
 * tiles, searches and plays back an archive range with pause, frame stepping and timeline
 * scrubbing, exports the range as MP4, saves JPEG snapshots and stores device endpoints with their
 * passwords. Most commands go through Guard, whose busy flag lets only one such action run at a
 * time. Search hands a range to BeginArchive, which starts PresentArchive as a background loop.
 * The loop decodes frames, caches them in _frames, paces them with a Stopwatch and renders them.
 * Stepping and scrubbing steer that loop through IsPaused, _steps, _navigationVersion and the
 * _frameSignal semaphore. StopAsync cancels and awaits every task in _runs before a new stream
 * starts, and _archiveVersion lets a stale search or loop notice that its archive was replaced.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.HikProtocol;
using IxveLia.HikProtocol.Media;
namespace EvteVik.Desktop.ViewModels.Protocol;
public sealed class ProtocolViewModel : Observable {
    private ArchiveContext? _archiveContext;
    private double _timelinePosition;
    private bool _paused;
    /// <summary>
    /// Decoded frames of the current archive run, looked up by frame index with TryGet; StepBack
    /// only reads from here, so a failed lookup is reported rather than fetched again.
    /// </summary>
    private readonly HikFrameHistory _frames = new(900);
    /// <summary>
    /// -1 means no frame has been rendered for this run; PresentArchive uses that to seed its clock
    /// from the first frame.
    /// </summary>
    private long _frameCursor = -1;
    /// <summary>
    /// _steps counts single frames the paused loop may still decode and show; _navigationVersion is
    /// bumped by every user navigation so a frame fetched before it is not rendered.
    /// </summary>
    private int _steps, _navigationVersion;
    private bool _playbackRunning, _archiveSourceEnded, _scrubbing, _resumeAfterScrub;
    /// <summary>
    /// Wake-up signal for the paused playback loop; with a maximum count of 1, several wakes before
    /// the loop runs collapse into one.
    /// </summary>
    private readonly SemaphoreSlim _frameSignal = new(0, 1);
    private long _clockStart;
    /// <summary>
    /// _clockBase is the timeline second that matches _clockStart; _playbackAnchor is the offset of
    /// the requested start from the range start, added to each frame timestamp. Example: range
    /// 13:07:00–13:09:00 started at 13:08:00 gives anchor 60, so a frame at 2.5 s maps to position
    /// 62.5.
    /// </summary>
    private double _clockBase, _playbackAnchor;
    /// <summary>
    /// Incremented by InvalidateArchive; Search and PresentArchive capture it and drop their work
    /// once it differs.
    /// </summary>
    private int _archiveVersion;
    private CancellationTokenSource? _searchStop;
    private string _host = null!, _username = null!, _status = null!;
    private int _port, _layout;
    private bool _busy;
    private BitmapSource? _playbackImage;
    public bool HasArchive => _archiveContext is not null;
    public string ArchiveTitle => _archiveContext is null ? "Wybierz kamerę i czas, a następnie kliknij Znajdź i odtwórz." : $"{_archiveContext.Camera.Label} · {_archiveContext.From.Value:dd.MM.yyyy HH:mm:ss} — {_archiveContext.To.Value:dd.MM.yyyy HH:mm:ss}";
    /// <summary>
    /// With no archive this is 1, so the slider range never collapses to zero.
    /// </summary>
    public double TimelineDuration => _archiveContext is null ? 1 : (_archiveContext.To.Value - _archiveContext.From.Value).TotalSeconds;
    public double TimelinePosition { get => _timelinePosition; set { Set(ref _timelinePosition, value); Changed(nameof(PositionLabel)); } }
    /// <summary>
    /// Example: From 13:07:00 and position 62.5 give 13:08:02.500.
    /// </summary>
    public string PositionLabel => _archiveContext is null ? "—" : $"{_archiveContext.From.Value.AddSeconds(TimelinePosition):HH:mm:ss.fff}";
    public string RangeStartLabel => _archiveContext?.From.Value.ToString("HH:mm:ss") ?? "—";
    public string RangeEndLabel => _archiveContext?.To.Value.ToString("HH:mm:ss") ?? "—";
    public bool IsPaused { get => _paused; private set { Set(ref _paused, value); Changed(nameof(PlayCaption)); } }
    public string PlayCaption => !_playbackRunning || IsPaused ? "▶  Odtwórz" : "Ⅱ  Pauza";
    /// <summary>
    /// Only compares with the oldest cached index; StepBack still reports a miss when TryGet fails.
    /// </summary>
    public bool CanStepBack => _frames.FirstIndex is long first && _frameCursor > first;
    /// <summary>
    /// Stepping forward is also allowed past the cache while the loop runs and the source has
    /// frames left, because StepForward can then ask the loop to decode one more.
    /// </summary>
    public bool CanStepForward => _frames.LastIndex is long last && (_frameCursor < last || _playbackRunning && !_archiveSourceEnded);
    public ICommand StepBackCommand { get; private set; } = null!;
    public ICommand StepForwardCommand { get; private set; } = null!;
    private void InitPlayerCommands() {
        StepBackCommand = new AsyncCommand(() => StepBack(), Error);
        StepForwardCommand = new AsyncCommand(() => StepForward(), Error);
    }
    /// <summary>
    /// These properties read plain fields such as _frameCursor and _playbackRunning, so their
    /// change must be raised by hand after those fields move.
    /// </summary>
    private void NotifyPlayer() { Changed(nameof(CanStepBack)); Changed(nameof(CanStepForward)); Changed(nameof(PlayCaption)); }
    /// <summary>
    /// Releases only when the count is 0; the catch covers a release landing between the check and
    /// Release.
    /// </summary>
    private void WakeFrames() { if (_frameSignal.CurrentCount == 0) try { _frameSignal.Release(); } catch (SemaphoreFullException) { } }
    private void SetArchive(ArchiveContext? context) {
        // While an export runs, its progress text is left untouched.
        if (!ExportBusy) ExportStatus = context is null ? "Zapis MP4 będzie dostępny po wyszukaniu nagrania." : "Możesz zapisać ten sam przedział jako MP4.";
        _archiveContext = context;
        Changed(nameof(HasArchive)); Changed(nameof(ArchiveTitle)); Changed(nameof(TimelineDuration)); Changed(nameof(RangeStartLabel)); Changed(nameof(RangeEndLabel)); Changed(nameof(PositionLabel));
    }
    /// <summary>
    /// Called when the archive camera changes: the version bump makes a running search or loop
    /// discard its results. _cancel is spared during an export because Download uses the same token
    /// source.
    /// </summary>
    private void InvalidateArchive() { _archiveVersion++; _searchStop?.Cancel(); if (!ExportBusy) _cancel?.Cancel(); SetArchive(null); Recordings.Clear(); _frames.Clear(); _frameCursor = -1; PlaybackImage = null; IsPaused = true; NotifyPlayer(); }
    /// <summary>
    /// While the user drags the slider, the position is not overwritten; otherwise it is the anchor
    /// plus the frame timestamp, clamped to [0, TimelineDuration].
    /// </summary>
    private void RenderFrame(HikDecodedFrame frame) { PlaybackImage = Image(frame.Jpeg); _frameCursor = frame.Index; if (!_scrubbing) TimelinePosition = Math.Clamp(_playbackAnchor + frame.Timestamp.TotalSeconds, 0, TimelineDuration); NotifyPlayer(); }
    /// <summary>
    /// Pausing and bumping the navigation version stops the loop from rendering a frame it was
    /// about to show; the previous frame comes only from the cache.
    /// </summary>
    private Task StepBack() { IsPaused = true; _navigationVersion++; if (_frames.TryGet(_frameCursor - 1, out var frame)) RenderFrame(frame); else Status = "Poprzednia klatka nie jest już w buforze. Wybierz wcześniejszy moment na osi czasu."; return Task.CompletedTask; }
    /// <summary>
    /// Without a cached next frame, one step is granted and the loop woken, so it decodes exactly
    /// one frame and renders it without pacing; with no running loop nothing happens.
    /// </summary>
    private Task StepForward() { IsPaused = true; _navigationVersion++; if (_frames.TryGet(_frameCursor + 1, out var frame)) RenderFrame(frame); else if (_playbackRunning) { _steps = 1; WakeFrames(); } return Task.CompletedTask; }
    private async Task TogglePlayback() {
        // At the end of the range with the last cached frame on screen, Play restarts from the
        // range start.
        if (_playbackRunning && _archiveSourceEnded && _frameCursor == _frames.LastIndex && _archiveContext is not null) { await BeginArchive(_archiveContext, _archiveContext.From, false); return; }
        // On resume the clock is re-seeded from the current position, so pacing continues from
        // there instead of catching up on the time spent paused.
        if (_playbackRunning) { IsPaused = !IsPaused; if (!IsPaused) { _clockBase = TimelinePosition; _clockStart = Stopwatch.GetTimestamp(); WakeFrames(); } Status = IsPaused ? "Wstrzymano obraz. Możesz przesuwać nagranie klatka po klatce." : "Odtwarzanie nagrania."; return; }
        if (_archiveContext is null) await Search(); else await BeginArchive(_archiveContext, _archiveContext.From, false);
    }
    /// <summary>
    /// StopAsync is awaited first so the previous loop has finished before the shared frame state
    /// is reset. A paused start grants one step, so the first frame is shown and the loop then
    /// waits.
    /// </summary>
    private async Task BeginArchive(ArchiveContext context, HikNvrTime position, bool paused) {
        await StopAsync(); SetArchive(context); Tiles.Clear(); PlaybackImage = null; _archiveSourceEnded = false; _frames.Clear(); _frameCursor = -1; _steps = paused ? 1 : 0; _navigationVersion++;
        _playbackAnchor = (position.Value - context.From.Value).TotalSeconds; TimelinePosition = _playbackAnchor; _clockBase = _playbackAnchor; _clockStart = Stopwatch.GetTimestamp(); IsPaused = paused;
        // The loop is not awaited here; it is kept in _runs so StopAsync can cancel and await it.
        _cancel = new CancellationTokenSource(); _playbackRunning = true; NotifyPlayer(); var version = _archiveVersion; _runs.Add(PresentArchive(context, position, version, _cancel.Token)); Status = "Wczytywanie nagrania…";
    }
    private async Task PresentArchive(ArchiveContext context, HikNvrTime position, int version, CancellationToken ct)
    {
        // Failures are reported only when the run was not cancelled and its archive is still
        // current; the finally always marks playback as stopped and paused.
        try {
            await using var playback = await _client!.StartPlaybackAsync(context.Camera.Channel.NvrChannel, position, context.To, ct);
            var decoder = new HikPlaybackDecoder("ffmpeg").DecodeAsync(playback.ReadMediaAsync(ct), 1280, ct);
            // The enumerator is pulled by hand so a new frame is decoded only when the cache has
            // nothing at the next index.
            var source = decoder.GetAsyncEnumerator(ct);
            try { while (true) {
                while (IsPaused && _steps == 0) await _frameSignal.WaitAsync(ct);
                // A step is an iteration that began paused; it consumes one granted step and skips
                // pacing.
                var step = IsPaused; if (step) _steps--; var navigation = _navigationVersion;
                HikDecodedFrame frame;
                // After stepping back, playback replays cached frames before reading new ones from
                // the device.
                if (_frames.TryGet(_frameCursor + 1, out var cached)) frame = cached;
                else {
                    // Source finished and nothing cached ahead: pause and go back to waiting.
                    if (_archiveSourceEnded) { IsPaused = true; _steps = 0; continue; }
                    // The playback session is released at once, but the loop keeps running so the
                    // user can still step through cached frames.
                    if (!await source.MoveNextAsync()) { await playback.DisposeAsync(); _archiveSourceEnded = true; IsPaused = true; Status = "Koniec wybranego przedziału. Możesz cofnąć klatkę lub odtworzyć ponownie."; NotifyPlayer(); continue; }
                    // The frame is cached before the version check, so a loop leaving for a
                    // replaced archive still ends via break.
                    frame = source.Current; _frames.Add(frame); if (version != _archiveVersion || ct.IsCancellationRequested) break;
                }
                // Navigation happened while this frame was being fetched; it stays in _frames and
                // the cursor is unchanged, so the next pass can find it again from the cache.
                if (navigation != _navigationVersion) continue;
                if (!step) {
                    // Seeding the clock from the first frame makes its wait zero instead of the
                    // frame's offset into the stream.
                    if (_frameCursor < 0) { _clockBase = _playbackAnchor + frame.Timestamp.TotalSeconds; _clockStart = Stopwatch.GetTimestamp(); }
                    // Example: base 60, anchor 60, timestamp 2.5, elapsed 2.0 s gives a wait of
                    // 0.5 s.
                    var wait = _playbackAnchor + frame.Timestamp.TotalSeconds - _clockBase - Stopwatch.GetElapsedTime(_clockStart).TotalSeconds;
                    // The user may pause or navigate during the delay, so both are checked again
                    // before rendering.
                    if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait), ct); if (IsPaused) continue; if (navigation != _navigationVersion) continue;
                }
                RenderFrame(frame); if (!step) Status = "Odtwarzanie · " + context.Camera.Label;
            }
            // The loop leaves only through break, so this status appears only when the archive was
            // replaced without cancellation.
            if (!ct.IsCancellationRequested) Status = "Koniec wybranego przedziału."; } finally { await source.DisposeAsync(); }
        } catch (Exception ex) { if (!ct.IsCancellationRequested && version == _archiveVersion) Error(ex); }
        finally { _playbackRunning = false; IsPaused = true; NotifyPlayer(); }
    }
    /// <summary>
    /// Remembers whether playback was running, then pauses and bumps the navigation version so
    /// frames stop advancing and the slider is not moved under the drag; repeated calls do nothing.
    /// </summary>
    public void BeginTimelineScrub() { if (_scrubbing) return; _scrubbing = true; _resumeAfterScrub = _playbackRunning && !IsPaused; IsPaused = true; _navigationVersion++; }
    /// <summary>
    /// The target is clamped to [0, duration − 1] and floored to a whole second. Example: duration
    /// 120 and target 119.7 give From + 119 s, and 45.8 gives From + 45 s. Playback restarts paused
    /// unless it was playing before the drag. Guard skips the restart while busy.
    /// </summary>
    public async Task CommitTimelineScrubAsync() { var context = _archiveContext; var target = TimelinePosition; _scrubbing = false; if (context is null) return; target = Math.Clamp(target, 0, Math.Max(0, TimelineDuration - 1)); var position = new HikNvrTime(context.From.Value.AddSeconds(Math.Floor(target))); await Guard(() => BeginArchive(context, position, !_resumeAfterScrub)); }
    public LiveBoard Board { get; }
    public string Host { get => _host; set { Set(ref _host, value); Changed(nameof(CanSaveDevice)); } } public int Port { get => _port; set => Set(ref _port, value); } public string Username { get => _username; set => Set(ref _username, value); }
    public int[] Layouts { get; } = [1,4,9,16]; public string[] Streams { get; } = ["Szczegółowy (główny)", "Podstawowy (pomocniczy)"]; public string Stream { get; set; } = "Szczegółowy (główny)";
    /// <summary>
    /// Grid columns per layout: 1→1, 4→2, 9→3, and anything else (16) →4.
    /// </summary>
    public int Layout { get => _layout; set { Set(ref _layout, value); Changed(nameof(Columns)); } } public int Columns => Layout switch { 1 => 1, 4 => 2, 9 => 3, _ => 4 };
    /// <summary>
    /// IsConnected and CanConnect depend on _client, which has no notifying property, so they are
    /// refreshed whenever Status changes.
    /// </summary>
    public string Status { get => _status; set { Set(ref _status, value); Changed(nameof(IsConnected)); Changed(nameof(CanConnect)); } }
    public bool CanConnect => !_busy && _client is null;
    public string From { get; set; } = DateTime.UtcNow.AddHours(-1).ToString("O"); public string To { get; set; } = DateTime.UtcNow.ToString("O");
    public BitmapSource? PlaybackImage { get => _playbackImage; set => Set(ref _playbackImage, value); }
    public ObservableCollection<Camera> Channels { get; } = []; public ObservableCollection<Tile> Tiles { get; } = [];
    public ICommand LiveCommand { get; } public ICommand StopCommand { get; } public ICommand DisconnectCommand { get; } public ICommand SnapshotCommand { get; } public ICommand PlaybackCommand { get; } public ICommand DownloadCommand { get; } public ICommand SearchCommand { get; } public ICommand SeekCommand { get; }
    public string SeekPosition { get; set; } = "00:00:00";
    public ObservableCollection<string> Recordings { get; } = [];
    /// <summary>
    /// Arms are checked in order, so every OperationCanceledException, including its subclasses,
    /// gets the cancellation message first; a command rejection shows the command, device status
    /// and phase in hex.
    /// </summary>
    private void Error(Exception ex) => Status = ex switch { OperationCanceledException => "Operacja została anulowana.", FormatException => "Sprawdź datę i godzinę. Wpisz godzinę jako GG:MM:SS, np. 13:17:00.", HikAuthenticationException => "Logowanie nie powiodło się. Sprawdź użytkownika i hasło. Aplikacja nie ponawia logowania automatycznie.", HikCommandException command => $"Rejestrator odrzucił polecenie 0x{command.Command:X} (status 0x{command.DeviceStatus:X}, {command.Phase}). Nie ponowiono logowania.", TimeoutException => "Rejestrator nie odpowiedział na czas. Sprawdź połączenie sieciowe.", _ => "Nie udało się wykonać operacji: " + ex.Message };
    /// <summary>
    /// A second guarded action started while busy returns at once without running or reporting
    /// anything; exceptions still propagate to the command's error handler after the flag is reset.
    /// </summary>
    private async Task Guard(Func<Task> action) { if (_busy) return; _busy = true; Changed(nameof(CanConnect)); Changed(nameof(CanEditCredentials)); Changed(nameof(CanSaveDevice)); try { await action(); } finally { _busy = false; Changed(nameof(CanConnect)); Changed(nameof(CanSaveDevice)); Changed(nameof(CanEditCredentials)); } }
    /// <summary>
    /// _runs holds every background stream, replay or export task that StopAsync cancels and
    /// awaits.
    /// </summary>
    private HikNvrClient? _client; private CancellationTokenSource? _cancel; private readonly List<Task> _runs = [];
    private readonly IDeviceRepository _devices; private readonly ICredentialStore _credentials;
    /// <summary>
    /// Lets CloseAsync abort a connect in progress and then await _connectionTask.
    /// </summary>
    private CancellationTokenSource? _connectionStop;
    private Task? _connectionTask;

    /// <summary>
    /// A fresh token source is created before Guard, so CloseAsync can cancel this attempt even if
    /// it has not started yet.
    /// </summary>
    public Task ConnectAsync(char[] password, bool remember = false, string? deviceName = null)
    {
        _connectionStop?.Dispose();
        _connectionStop = new CancellationTokenSource();
        return _connectionTask = Guard(async () =>
        {
            // This throw happens outside the try, so it reaches the caller instead of Error.
            if (_client is not null) throw new InvalidOperationException("Najpierw rozłącz rejestrator.");
            // The stream limit matches the largest entry in Layouts.
            var client = new HikNvrClient(new HikNvrOptions(Host, Username) { Port = Port, MaximumConcurrentStreams = 16 });
            try
            {
                await client.ConnectAsync(password, _connectionStop.Token);
                var channels = await client.GetChannelsAsync(_connectionStop.Token, true);
                // A Close during the channel fetch must not publish a client afterwards.
                _connectionStop.Token.ThrowIfCancellationRequested();
                // The client becomes visible to other methods only after login and the channel
                // list both succeed.
                _client = client;
                Channels.Clear();
                foreach (var channel in channels) Channels.Add(new Camera(channel));
                var first = Channels.FirstOrDefault(c => c.Online);
                if (first is not null) first.Selected = true;
                // Saved here, before the finally clears the password array.
                if (remember) await SaveEndpointCoreAsync(deviceName ?? "", password, remember: true);
                // Setting the archive camera also invalidates any previous archive.
                ArchiveCamera = first;
                Changed(nameof(ChannelCount)); Changed(nameof(OnlineCount));
                Status = $"Połączono. Dostępnych kamer: {channels.Count(c => c.Online == true)} z {channels.Count}. Wybierz kamerę i uruchom podgląd.";
            }
            catch (Exception ex)
            {
                // A client that was never published is disposed; disposal errors are ignored so
                // the original error is the one reported.
                if (!ReferenceEquals(_client, client)) try { await client.DisposeAsync(); } catch { }
                Error(ex);
            }
            finally
            {
                // The password is wiped on every outcome of the connect action.
                Array.Clear(password);
                Changed(nameof(ChannelCount)); Changed(nameof(OnlineCount));
                // Covers a client published before a later step such as saving the endpoint threw:
                // the archive camera still gets the first online channel.
                if (ReferenceEquals(_client, client) && ArchiveCamera is null) ArchiveCamera = Channels.FirstOrDefault(c => c.Online);
            }
        });
    }

    /// <summary>
    /// Each failed check throws with a message that Error shows as the status.
    /// </summary>
    private Camera[] Selection()
    {
        if (_client is null) throw new InvalidOperationException("Najpierw połącz rejestrator.");
        var selected = Channels.Where(c => c.Selected).ToArray(); if (selected.Length == 0) throw new InvalidOperationException("Zaznacz kamerę na liście po lewej.");
        if (selected.Any(c => !c.Online)) throw new InvalidOperationException("Do podglądu wybierz kamerę online. Nagrania offline odtworzysz w zakładce Nagrania.");
        return selected;
    }
    /// <summary>
    /// Decodes a saved recording from disk into a single tile with no recorder connection; each
    /// frame replaces the tile image, so the last one stays visible.
    /// </summary>
    public async Task ReplaySampleAsync(string path)
    {
        await StopAsync();
        Tiles.Clear();
        var tile = new Tile("Zapisana transmisja NVR — OFFLINE, bez połączenia sieciowego");
        Tiles.Add(tile);
        _cancel = new CancellationTokenSource();
        async Task Read() {
            try {
                await using var file = File.OpenRead(path);
                var source = HikMediaTools.ReadReadyAsync(file, _cancel.Token);
                var frames = 0;
                await foreach (var jpeg in new HikFfmpegDecoder("ffmpeg", false).DecodeJpegAsync(source, 1280, 10, _cancel.Token)) { tile.Image = Image(jpeg); frames++; }
                Status = $"OFFLINE: zdekodowano {frames} klatek z zapisanej transmisji NVR. Ostatnia klatka pozostaje widoczna.";
            } catch (Exception ex) { Error(ex); }
        }
        // Kept in _runs so a later StopAsync can cancel and await it.
        var run = Read(); _runs.Add(run); await run;
    }
    private async Task StartLive()
    {
        // Example: layout 4 with five selected cameras throws before anything is stopped.
        var selected = Selection(); if (selected.Length > Layout) throw new InvalidOperationException("Zwiększ układ lub zmniejsz liczbę wybranych kamer.");
        await StopAsync(); Tiles.Clear(); PlaybackImage = null; _cancel = new CancellationTokenSource(); var token = _cancel.Token;
        // The stream kind is chosen by comparing the display string with the first entry of
        // Streams.
        var kind = Stream == "Szczegółowy (główny)" ? HikStreamKind.Main : HikStreamKind.Sub;
        // Each camera gets its own tile and background task, all sharing one cancellation token.
        foreach (var camera in selected) { var tile = new Tile(camera.Label + " · " + Stream); Tiles.Add(tile); _runs.Add(ShowLive(camera, tile, kind, selected.Length, token)); }
        Status = $"Podgląd na żywo · {selected.Length} kamer · {(kind == HikStreamKind.Sub ? "strumień pomocniczy" : "strumień główny")}";
    }
    /// <summary>
    /// Images are built off the UI thread and then assigned through the dispatcher; decoder
    /// settings depend on whether more than one camera is shown.
    /// </summary>
    private async Task ShowLive(Camera camera, Tile tile, HikStreamKind kind, int count, CancellationToken ct)
    {
        try
        {
            await using var live = await _client!.StartLiveViewAsync(camera.Channel.NvrChannel, kind, ct);
            await foreach (var jpeg in new HikFfmpegDecoder("ffmpeg", false).DecodeJpegAsync(live.ReadMediaAsync(null, ct), count > 1 ? 640 : 1280, count > 1 ? 5 : 10, ct))
            { var image = Image(jpeg); await Application.Current.Dispatcher.InvokeAsync(() => tile.Image = image); }
        }
        catch (Exception ex) { if (!ct.IsCancellationRequested) await Application.Current.Dispatcher.InvokeAsync(() => Error(ex)); }
    }
    private (HikNvrTime From, HikNvrTime To) Range()
    {
        // Start and end each combine a date with a clock string, so the end date can differ from
        // the start date.
        var from = DesktopTime.Build(RecordingDate, StartClock); var to = DesktopTime.Build(RecordingEndDate, EndClock);
        // The end must be strictly later; 13:07:00 to 13:07:00 on the same day throws.
        if (to.Value <= from.Value) throw new ArgumentException("Godzina końca musi być późniejsza od początku.");
        return (from, to);
    }
    private async Task Search()
    {
        // The version is captured before stopping, so a camera change during the search is
        // detected afterwards.
        var camera = ArchiveSelection()[0]; var range = Range(); var version = _archiveVersion; await StopAsync(); _searchStop?.Dispose(); _searchStop = new CancellationTokenSource(); SetArchive(null); Recordings.Clear(); Status = "Wyszukiwanie nagrań · " + camera.Label;
        // A replaced archive discards these results by throwing a cancellation, which Error shows
        // as a cancelled operation.
        var all = await _client!.FindRecordingsAsync(camera.Channel.NvrChannel, range.From, range.To, _searchStop.Token); if (version != _archiveVersion) throw new OperationCanceledException();
        // Sizes are shown in MiB: 52,428,800 bytes appear as 50.0 MB.
        foreach (var item in all) Recordings.Add($"Plik {Recordings.Count + 1} · {item.SizeBytes / 1_048_576.0:N1} MB");
        // No recordings means no archive context and no playback.
        if (all.Count == 0) { Status = "Brak nagrań w wybranym przedziale."; return; }
        var context = new ArchiveContext(camera, range.From, range.To); SetArchive(context); await BeginArchive(context, context.From, paused: false);
    }

    private async Task Seek()
    {
        if (_archiveContext is null) throw new InvalidOperationException("Najpierw wyszukaj nagranie.");
        // The seek time uses the date of the range start. Example: From 13:07:00 and SeekClock
        // 13:08:00 give offset 60.
        var position = DesktopTime.Build(_archiveContext.From.Value.Date, SeekClock);
        if (position.Value < _archiveContext.From.Value || position.Value >= _archiveContext.To.Value) throw new ArgumentException("Wybrana godzina jest poza wyszukanym przedziałem.");
        // The current pause state is kept, so a paused player seeks to a single shown frame.
        await BeginArchive(_archiveContext, position, IsPaused);
    }
    private async Task Download()
    {
        if (_archiveContext is null) throw new InvalidOperationException("Najpierw wyszukaj lub otwórz nagranie.");
        var selected = new[] { _archiveContext.Camera }; var range = (_archiveContext.From, _archiveContext.To);
        // Cancelling the dialog returns before any running stream is stopped.
        var dialog = new SaveFileDialog { Filter = "Wideo MP4|*.mp4", FileName = $"Kamera_{selected[0].Channel.DisplayNumber}_{range.Item1.Value:yyyyMMdd_HHmmss}.mp4" }; if (dialog.ShowDialog() != true) return;
        await StopAsync(); _cancel = new CancellationTokenSource(); Status = "Pobieranie nagrania…";
        // ExportBusy keeps SetArchive and InvalidateArchive from touching the export's status and
        // token.
        ExportStatus = "Łączenie z rejestratorem…"; ExportBusy = true;
        // A Progress created on the UI thread runs these callbacks there; the text follows
        // completion, then the verifying phase, then bytes received in MiB.
        var progress = new Progress<HikDownloadProgress>(p => { ExportBytes = p.BytesReceived; ExportStatus = p.Completed ? "Gotowe — plik sprawdzony" : p.Phase == "verifying" ? "Sprawdzanie pliku MP4…" : $"Pobrano {p.BytesReceived / 1_048_576.0:N1} MB"; });
        var task = new HikDownloadService(_client!, "ffmpeg", "ffprobe").DownloadAsync(selected[0].Channel.NvrChannel, range.Item1, range.Item2, dialog.FileName, progress, _cancel.Token); _runs.Add(task);
        // Failures set the export status and are rethrown, so Guard and the command's handler
        // report them through Error.
        try { var exported = await task; LastExport = dialog.FileName; ExportStatus = $"Gotowe · {exported.Width}×{exported.Height} · {exported.DurationSeconds:N1} s"; Status = "Nagranie zapisane i sprawdzone. Możesz otworzyć folder z plikiem."; }
        catch (OperationCanceledException) { ExportStatus = "Anulowano zapis nagrania."; throw; }
        catch { ExportStatus = "Zapis nie powiódł się — plik MP4 nie został potwierdzony."; throw; }
        finally { ExportBusy = false; }
    }
    private Task Snapshot()
    {
        // The archive image takes precedence over live tiles; without any received frame nothing
        // is saved.
        var image = PlaybackImage ?? Tiles.FirstOrDefault(t => t.Image is not null)?.Image; if (image is null) throw new InvalidOperationException("Brak odebranej klatki.");
        var dialog = new SaveFileDialog { Filter = "Obraz JPG|*.jpg", FileName = "kamera.jpg" };
        if (dialog.ShowDialog() == true)
        {
            // The dialog has already asked before an existing file is overwritten.
            using var file = new FileStream(dialog.FileName, FileMode.Create);
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(file);
            Status = "Zapisano JPG: " + dialog.FileName;
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Cancels search and streams, releases the frame signal, then awaits every run. Cancellation
    /// is swallowed, other errors are reported, and the token source is disposed so the next start
    /// creates a new one.
    /// </summary>
    public async Task StopAsync() { _searchStop?.Cancel(); _cancel?.Cancel(); WakeFrames(); try { await Task.WhenAll(_runs.ToArray()); } catch (OperationCanceledException) { } catch (Exception ex) { Error(ex); } _runs.Clear(); _cancel?.Dispose(); _cancel = null; Status = "Zatrzymano transmisje."; }
    /// <summary>
    /// A connect in progress is cancelled and awaited first so it cannot publish a client after the
    /// disconnect; channels are cleared even when disposal throws.
    /// </summary>
    public async Task CloseAsync() { _connectionStop?.Cancel(); var task = _connectionTask; if (task is not null) await task; await StopAsync(); var client = _client; _client = null; try { if (client is not null) await client.DisposeAsync(); } finally { Channels.Clear(); Changed(nameof(CanConnect)); } }
    /// <summary>
    /// OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed right
    /// away; Freeze lets the image be created on one thread and shown on another.
    /// </summary>
    internal static BitmapSource Image(byte[] jpeg) { using var stream = new MemoryStream(jpeg); var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image; }

    private NvrDevice? _selectedEndpoint; private Camera? _archiveCamera;
    private bool _exportBusy; private string _exportStatus = null!; private long _exportBytes; private string? _lastExport;
    public ObservableCollection<NvrDevice> SavedDevices { get; } = [];
    /// <summary>
    /// The edit fields follow the selection only while no guarded action runs.
    /// </summary>
    public NvrDevice? SelectedEndpoint { get => _selectedEndpoint; set
    {
        Set(ref _selectedEndpoint, value);
        if (value is not null && CanEditCredentials)
        {
            Host = value.Host;
            Port = value.SdkPort;
            Username = value.Username;
        }
    } }
    public bool IsConnected => _client?.IsConnected == true;
    public int ChannelCount => Channels.Count;
    public int OnlineCount => Channels.Count(c => c.Online);
    /// <summary>
    /// Choosing the same camera again keeps the archive; any other choice invalidates it.
    /// </summary>
    public Camera? ArchiveCamera { get => _archiveCamera; set
    {
        if (ReferenceEquals(_archiveCamera, value)) return; Set(ref _archiveCamera, value); InvalidateArchive();
    } }
    public DateTime RecordingDate { get; set; } = DateTime.Today;
    public DateTime RecordingEndDate { get; set; } = DateTime.Today;
    public string StartClock { get; set; } = "13:07:00";
    public string EndClock { get; set; } = "13:09:00";
    public string SeekClock { get; set; } = "13:08:00";
    public bool ExportBusy { get => _exportBusy; set => Set(ref _exportBusy, value); }
    public string ExportStatus { get => _exportStatus; set => Set(ref _exportStatus, value); }
    public long ExportBytes { get => _exportBytes; set => Set(ref _exportBytes, value); }
    public string? LastExport { get => _lastExport; set => Set(ref _lastExport, value); }
    private Camera[] ArchiveSelection()
    {
        if (_client is null) throw new InvalidOperationException("Najpierw połącz rejestrator.");
        var camera = ArchiveCamera ?? throw new InvalidOperationException("Wybierz kamerę w polu Kamera nagrań.");
        return [camera];
    }
    /// <summary>
    /// Reloads the list; the first device is selected only when nothing is selected yet.
    /// </summary>
    public async Task LoadDevicesAsync()
    {
        var devices = await _devices.GetAllAsync();
        SavedDevices.Clear();
        foreach (var device in devices) SavedDevices.Add(device);
        SelectedEndpoint ??= SavedDevices.FirstOrDefault();
    }

    /// <summary>
    /// A stored password is returned only while the selected endpoint still matches the host
    /// (trimmed, case-insensitive), port and exact username; otherwise, or with no stored secret,
    /// the array is empty.
    /// </summary>
    public char[] ReadSavedPassword()
    {
        var endpoint = SelectedEndpoint;
        if (endpoint is null || string.IsNullOrEmpty(endpoint.CredentialKey) ||
            !string.Equals(endpoint.Host, Host.Trim(), StringComparison.OrdinalIgnoreCase) ||
            endpoint.SdkPort != Port || endpoint.Username != Username)
            return [];
        return (_credentials.Load(endpoint.CredentialKey) ?? "").ToCharArray();
    }

    public bool CanEditCredentials => !_busy;
    /// <summary>
    /// The port must lie within the TCP range 1–65535.
    /// </summary>
    public bool CanSaveDevice => !_busy && !string.IsNullOrWhiteSpace(Host) && Port is >= 1 and <= 65535;

    public async Task SaveEndpointAsync(string name, char[] password, bool remember)
    {
        // Rejects calls while busy; ConnectAsync calls the core method directly because it already
        // runs inside Guard.
        if (_busy) throw new InvalidOperationException("Poczekaj na zakończenie bieżącej operacji.");
        await SaveEndpointCoreAsync(name, password, remember);
    }

    private async Task SaveEndpointCoreAsync(string name, char[] password, bool remember)
    {
        if (string.IsNullOrWhiteSpace(Host) || Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(Username))
            throw new ArgumentException("Uzupełnij adres, port i użytkownika.");
        // The record to update is the selected endpoint, or else a saved one with the same host,
        // port and username.
        var selected = SelectedEndpoint ?? SavedDevices.FirstOrDefault(d =>
            string.Equals(d.Host, Host.Trim(), StringComparison.OrdinalIgnoreCase) &&
            d.SdkPort == Port && d.Username == Username);
        // The credential key is reused only when host, port and username are unchanged; an edited
        // identity keeps the record Id but starts with an empty key.
        var sameEndpoint = selected is not null && string.Equals(selected.Host, Host.Trim(), StringComparison.OrdinalIgnoreCase) &&
                           selected.SdkPort == Port && selected.Username == Username;
        // Fields this form does not edit are copied from the existing record, or take defaults for
        // a new one.
        var endpoint = new NvrDevice
        {
            Id = selected?.Id ?? Guid.NewGuid(),
            DisplayName = !string.IsNullOrWhiteSpace(name) ? name.Trim() : selected?.DisplayName ?? Host,
            Host = Host.Trim(), SdkPort = Port, Username = Username,
            CredentialKey = sameEndpoint ? selected!.CredentialKey : "",
            TransportKind = NvrTransportKind.Tcp8000,
            LocationName = selected?.LocationName ?? "",
            AdministratorEmail = selected?.AdministratorEmail ?? "",
            AllowedUserIds = selected is null ? [] : [.. selected.AllowedUserIds],
            AllUsersAccess = selected?.AllUsersAccess ?? true,
            HttpPort = selected?.HttpPort ?? 80,
            RtspPort = selected?.RtspPort ?? 554,
            UseHttps = selected?.UseHttps ?? false,
            ValidateTls = selected?.ValidateTls ?? true,
            Model = selected?.Model, Firmware = selected?.Firmware, SerialNumber = selected?.SerialNumber,
            Capabilities = selected?.Capabilities ?? new(),
            Cameras = selected?.Cameras ?? []
        };
        if (remember)
        {
            // Remembering with an empty password is allowed only when a secret is already stored
            // under the key.
            if (password.Length == 0 && (string.IsNullOrEmpty(endpoint.CredentialKey) || string.IsNullOrEmpty(_credentials.Load(endpoint.CredentialKey))))
                throw new ArgumentException("Wpisz hasło powyżej, aby je zapamiętać, albo zaznacz zapamiętanie przed połączeniem.");
            if (password.Length > 0)
            {
                // A new key is derived from the record Id in the "N" format.
                if (string.IsNullOrEmpty(endpoint.CredentialKey)) endpoint.CredentialKey = "hikprotocol:" + endpoint.Id.ToString("N");
                _credentials.Save(endpoint.CredentialKey, new string(password));
            }
        }
        await _devices.SaveAsync(endpoint);
        // Clearing the selection first lets LoadDevicesAsync run without keeping a reference to
        // the old record.
        SelectedEndpoint = null;
        await LoadDevicesAsync();
        // The freshly loaded record is selected by Id; First throws if the save did not produce
        // it.
        SelectedEndpoint = SavedDevices.First(x => x.Id == endpoint.Id);
        Status = "Rejestrator zapisany. " + (remember ? "Hasło chroni magazyn Windows." : "Zapisane wcześniej hasło pozostaje bez zmian.");
        Changed(nameof(CanSaveDevice));
    }
    public ProtocolViewModel(IDeviceRepository devices, ICredentialStore credentials, LiveBoard board)
    {
        // Layout starts at 4, so Columns starts at 2.
        _devices = devices; _credentials = credentials; Board = board; Layout = 4;
        // Stop, Disconnect, Snapshot and the step commands run without Guard; the other commands
        // go through the busy gate.
        LiveCommand = new AsyncCommand(GuardedStartLive, Error); StopCommand = new AsyncCommand(StopAsync, Error); DisconnectCommand = new AsyncCommand(CloseAsync, Error);
        SnapshotCommand = new AsyncCommand(Snapshot, Error); PlaybackCommand = new AsyncCommand(GuardedTogglePlayback, Error); DownloadCommand = new AsyncCommand(GuardedDownload, Error);
        SearchCommand = new AsyncCommand(GuardedSearch, Error); SeekCommand = new AsyncCommand(GuardedSeek, Error);
        InitPlayerCommands();
    }
    /// <summary>
    /// Each wrapper runs the action under Guard, so it is skipped while another guarded action is
    /// busy.
    /// </summary>
    private Task GuardedSearch() => Guard(Search);
    private Task GuardedSeek() => Guard(Seek);
    private Task GuardedStartLive() => Guard(StartLive);
    private Task GuardedTogglePlayback() => Guard(TogglePlayback);
    private Task GuardedDownload() => Guard(Download);
}
