/*
 * Runs a live video wall for several network video recorders. It loads saved preferences and syncs
 * recorders with the device repository. It logs in to each visible recorder and picks which
 * cameras get a JPEG receive loop. RefreshTiles builds the ordered Tiles list, and UpdatePage
 * copies the current page into VisibleTiles, then chains ApplyPageAsync: it retires receivers that
 * are off the page, waits for their drains, and starts the rest through a startup gate. Page and
 * focus work form task chains, each awaiting the one before, and version counters let superseded
 * work return early. Focus, suspend and close narrow or stop receivers through the same Retire
 * path.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows.Input;

using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using EvteVik.Desktop.Services;
using IxveLia.HikProtocol;

namespace EvteVik.Desktop.ViewModels.Protocol;

/// <summary>
/// Single top-level Live board. It owns many authenticated protocol
/// connections but only one receive loop per visible camera, so switching
/// tabs cannot create duplicate sessions or duplicate network receivers.
/// </summary>
public sealed class LiveBoard : Observable
{
    private readonly IDeviceRepository _devices;
    private readonly ICredentialStore _secrets;
    private readonly LivePreferenceStore _store;
    /// <summary>
    /// Builds one connection per device. When none is given, the constructor falls back to
    /// ProtocolLiveConnection.
    /// </summary>
    private readonly Func<NvrDevice, ILiveConnection> _factory;
    /// <summary>
    /// Every Receive passes through this gate before opening a stream. Without an injected gate,
    /// one is constructed with 4.
    /// </summary>
    private readonly LiveStartupGate _startup;
    /// <summary>
    /// Cancelled only by CloseAsync. Every camera's Stop source is linked to it, and login and
    /// channel queries use its token, so cancelling it ends all receivers and in-flight handshakes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Admits one connect at a time. ConnectAsync holds it for the whole attempt, and CloseAsync
    /// takes it before its final disconnects, so no login can commit during shutdown.
    /// </summary>
    private readonly SemaphoreSlim _connections = new(1, 1);
    /// <summary>
    /// Holds drain tasks returned by Retire. Completed ones are pruned on each add. ApplyPageAsync
    /// and CloseAsync await the remainder so no old receive loop overlaps a new one.
    /// </summary>
    private readonly List<Task> _retiring = [];
    /// <summary>
    /// While true, UpdatePage does nothing. This lets ReloadDevicesAsync connect recorders one by
    /// one without scheduling page work after each.
    /// </summary>
    private bool _loading;
    private bool _closing;
    /// <summary>
    /// Set by SuspendAsync and cleared by Resume. ApplyPageAsync, FocusAsync and SetHdAsync check
    /// it before starting receivers, and rotation skips ticks while it is set.
    /// </summary>
    private bool _suspended;

    /// <summary>
    /// LoadAsync and ImportAsync replace this object wholesale, so anything bound to it must be
    /// re-notified afterwards. Most setters below mutate it and then call Save.
    /// </summary>
    public LivePreferences Preferences { get; private set; } = new();
    public ObservableCollection<LiveRecorder> Recorders { get; } = [];
    public ObservableCollection<LiveRecorder> VisibleRecorders { get; } = [];
    public ObservableCollection<LiveCamera> Tiles { get; } = [];
    /// <summary>
    /// Reflects Tiles, the cameras of all included recorders, not just the current page.
    /// </summary>
    public bool Empty => Tiles.Count == 0;
    /// <summary>
    /// Receives audio frames from the per-connection audio observer set in ConnectAsync. Select
    /// chooses which camera key it plays.
    /// </summary>
    public FocusAudio FocusAudio { get; } = new FocusAudio(null, null);

    private string _status = "";
    /// <summary>
    /// Single user-facing message line, overwritten by the latest error or hint from any path.
    /// </summary>
    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public string[] Layouts { get; } = ["Siatka", "4", "4+1"];
    public string Layout
    {
        get => Preferences.Layout;
        // Both properties that derive from the layout are raised too, because they are computed
        // from this value.
        set
        {
            if (value == Preferences.Layout) return;
            Preferences.Layout = value;
            Save();
            Changed();
            Changed(nameof(IsFeatured)); Changed(nameof(IsFour));
        }
    }
    public bool SingleRecorder => VisibleRecorders.Count == 1;
    /// <summary>
    /// A recorder counts as authenticated only with a client and no rejected session. Example: 3
    /// visible recorders, 2 with clients, one of them rejected, gives "1/3".
    /// </summary>
    public string ConnectionSummary => Language == "en"
        ? $"NVR: {VisibleRecorders.Count(r => r.Client is not null && !r.SessionRejected)}/{VisibleRecorders.Count} authenticated · video: {VisibleTiles.Count(c => c.Playing)}/{VisibleTiles.Count}"
        : $"NVR: {VisibleRecorders.Count(r => r.Client is not null && !r.SessionRejected)}/{VisibleRecorders.Count} zalogowane · obraz: {VisibleTiles.Count(c => c.Playing)}/{VisibleTiles.Count}";
    /// <summary>
    /// Called whenever client, session or playing state changes, so the summary text is recomputed.
    /// </summary>
    internal void NotifyConnections() => Changed(nameof(ConnectionSummary));
    // Intentionally excludes audio. The user can compare this persistent
    // stream count / aggregate bitrate against the same device's own SADP
    // figures and the network interface Task Manager graph without any
    // measurement work on the receive path.
    public string NetworkLabel => $"Wideo TCP: {VisibleTiles.Sum(c => c.MegabitsPerSecond):F2} Mb/s";
    internal void NotifyTraffic() => Changed(nameof(NetworkLabel));
    /// <summary>
    /// Both layout flags hold only when exactly one recorder is visible, whatever the stored layout
    /// is.
    /// </summary>
    public bool IsFour => SingleRecorder && Layout == "4";
    public bool IsFeatured => SingleRecorder && Layout == "4+1";
    public string Language
    {
        get => Preferences.Language;
        set
        {
            // Only "pl" and "en" are accepted; any other value, or the current one, is ignored
            // without saving.
            if (value == Preferences.Language || value is not ("pl" or "en")) return;
            Preferences.Language = value;
            Save();
            Changed();
            // The summary text is chosen by language, so it must be raised too.
            NotifyConnections();
        }
    }

    /// <summary>
    /// The rotationTimer flag decides whether EnsureRotation ever starts the once-per-second
    /// rotation loop. The two Init calls create the paging and custom-page commands.
    /// </summary>
    public LiveBoard(
        IDeviceRepository devices,
        ICredentialStore secrets,
        LivePreferenceStore? store = null,
        Func<NvrDevice, ILiveConnection>? factory = null,
        LiveStartupGate? startup = null,
        bool rotationTimer = true)
    {
        _devices = devices;
        _secrets = secrets;
        _store = store ?? new();
        _factory = factory ?? (device => new ProtocolLiveConnection(device));
        _startup = startup ?? new LiveStartupGate(4);
        _rotationTimer = rotationTimer;
        InitPaging();
        InitViews();
    }

    /// <summary>
    /// Get-or-create. A newly created entry is added to Preferences but not saved here; callers
    /// save afterwards.
    /// </summary>
    public RecorderPreference Preference(Guid id)
    {
        if (!Preferences.Recorders.TryGetValue(id, out var value))
            Preferences.Recorders[id] = value = new RecorderPreference();
        return value;
    }

    /// <summary>
    /// Storage failures become a Status message instead of an exception. ImportAsync calls the
    /// store directly, so its failures propagate.
    /// </summary>
    public void Save()
    {
        try { _store.Save(Preferences); }
        catch (Exception ex) { Status = "Ustawienia nie zostały zapisane: " + ex.Message; }
    }

    /// <summary>
    /// If loading fails, the current Preferences stay in place, a message is shown, and devices are
    /// listed without connecting anyone.
    /// </summary>
    public async Task LoadAsync(bool connect = true)
    {
        try { Preferences = _store.Load(); }
        catch (Exception ex)
        {
            Status = "Nie można wczytać widoku: " + ex.Message;
            await ReloadDevicesAsync(false);
            return;
        }
        // The Preferences object was replaced, so bound layout, language and paging values are
        // raised again.
        Changed(nameof(Layout)); Changed(nameof(Language)); NotifyPaging();
        await ReloadDevicesAsync(connect);
    }

    /// <summary>
    /// Runs in a fixed order: drop stale recorders, add new ones, connect visible ones, then build
    /// custom pages, refresh, await page work and start rotation.
    /// </summary>
    public async Task ReloadDevicesAsync(bool connect = true)
    {
        var devices = await _devices.GetAllAsync();
        // A recorder is stale if its device is gone or if its host, port, user, name or credential
        // key changed. Example: a device whose host changed is disconnected and removed here. The
        // loop below then re-adds it as a new LiveRecorder, because its Id no longer appears in
        // Recorders.
        foreach (var old in Recorders.Where(r => !devices.Any(d =>
            d.Id == r.Device.Id && d.Host == r.Device.Host && d.SdkPort == r.Device.SdkPort &&
            d.Username == r.Device.Username && d.DisplayName == r.Device.DisplayName &&
            d.CredentialKey == r.Device.CredentialKey)).ToArray())
        {
            await DisconnectAsync(old); Recorders.Remove(old);
        }
        foreach (var device in devices)
            if (Recorders.All(r => r.Device.Id != device.Id)) Recorders.Add(new(device, this));
        // Each ConnectAsync calls RefreshTiles, but with the flag set UpdatePage returns early.
        // The single RefreshTiles in finally publishes the page once, even if a connect throws.
        _loading = true;
        SyncVisible();
        try
        {
            if (connect)
                foreach (var recorder in VisibleRecorders.ToArray()) if (!recorder.Attempted) await ConnectAsync(recorder);
        }
        finally { _loading = false; RefreshTiles(); }
        EnsureCustomPages();
        NotifyViews();
        RefreshTiles();
        // Rotation starts only after the first page has had its receivers started.
        await _pageWork;
        EnsureRotation();
    }

    /// <summary>
    /// Rebuilds VisibleRecorders in Recorders order. The single-recorder layout flags and the
    /// summary depend on this list, so they are raised here.
    /// </summary>
    private void SyncVisible()
    {
        VisibleRecorders.Clear();
        foreach (var recorder in Recorders.Where(r => r.Visible)) VisibleRecorders.Add(recorder);
        Changed(nameof(SingleRecorder)); Changed(nameof(IsFeatured)); Changed(nameof(IsFour));
        NotifyConnections();
        NotifyViews();
        RefreshTiles();
    }

    internal void VisibilityChanged(LiveRecorder recorder)
    {
        SyncVisible();
        // Transitions for one recorder are chained. Each awaits the previous one, so rapid
        // show/hide toggles apply in order, and the Visible flag at run time decides the outcome.
        var previous = recorder.VisibilitySettled;
        recorder.VisibilitySettled = VisibilityTransitionAsync();
        async Task VisibilityTransitionAsync()
        {
            try
            {
                await previous;
                if (_closing) return;
                if (!recorder.Visible) await DisconnectAsync(recorder);
                else if (!recorder.Attempted) await ConnectAsync(recorder);
            }
            catch (Exception ex) { Status = ex.Message; }
        }
    }

    /// <summary>
    /// The checks are repeated after both locks are held, because state can change while waiting.
    /// Lock order is _connections, then the recorder's Lifecycle. DisconnectAsync takes only
    /// Lifecycle.
    /// </summary>
    public async Task ConnectAsync(LiveRecorder recorder, char[]? supplied = null, bool recovering = false)
    {
        if (_closing || !recorder.Visible) return;
        await _connections.WaitAsync();
        await recorder.Lifecycle.WaitAsync();
        // A supplied array is used as is and cleared in finally, so the caller's password buffer
        // is zeroed after the call.
        var password = supplied ?? [];
        try
        {
            // Returns if a client exists or another attempt is running for this recorder.
            if (_closing || !recorder.Visible || recorder.Client is not null || recorder.Connecting) return;
            // An ordinary connect resets the recovery flag, so the two-minute repeat check in
            // RecoverSession starts fresh. A recovery connect keeps it.
            if (!recovering) recorder.RecoveryAttempted = false;
            // Attempted is set before anything can fail. Reload, import and visibility changes
            // connect only unattempted recorders, so a failed or password-less attempt is not
            // retried automatically.
            recorder.Attempted = true; recorder.Connecting = true;
            if (password.Length == 0) password = (_secrets.Load(recorder.Device.CredentialKey) ?? "").ToCharArray();
            // Without a stored password, the method stops with only a state message, and Attempted
            // stays true.
            if (password.Length == 0) { recorder.State = "Brak zapamiętanego hasła — Ustawienia"; return; }
            recorder.State = "Łączenie…";
            var client = _factory(recorder.Device);
            IReadOnlyList<HikChannel> channels;
            try
            {
                await client.ConnectAsync(password, _lifetime.Token);
                channels = await client.GetChannelsAsync(_lifetime.Token);
                // Visibility or closing may have changed while the handshake was in flight. The
                // new client is disposed instead of committed, and the attempt is cleared so showing
                // the recorder again connects it.
                if (!recorder.Visible || _closing)
                {
                    recorder.Attempted = false;
                    await client.DisposeAsync();
                    return;
                }
                // The session is committed only here. Camera rows are rebuilt from the returned
                // channels, so camera objects are new after every connect.
                recorder.Client = client; recorder.SessionRejected = false; recorder.Cameras.Clear();
                foreach (var channel in channels) recorder.Cameras.Add(new(recorder, channel, this));
                // The three observers ignore callbacks from a client that is no longer this
                // recorder's Client. They touch only cameras whose receiver token is live.
                // Non-finite or negative rates become 0.
                client.SetTrafficObserver((number, mbps) =>
                {
                    if (recorder.Client != client) return;
                    var camera = recorder.Cameras.FirstOrDefault(c => c.Channel.NvrChannel == number);
                    if (camera?.Stop is { IsCancellationRequested: false })
                        camera.MegabitsPerSecond = double.IsFinite(mbps) ? Math.Max(0, mbps) : 0;
                });
                client.SetAudioObserver((number, frame) =>
                {
                    if (recorder.Client != client) return;
                    var camera = recorder.Cameras.FirstOrDefault(c => c.Channel.NvrChannel == number);
                    if (camera?.Stop is { IsCancellationRequested: false }) FocusAudio.Push(camera.Key, frame);
                });
                client.SetOpenedObserver(number =>
                {
                    if (recorder.Client != client) return;
                    var camera = recorder.Cameras.FirstOrDefault(c => c.Channel.NvrChannel == number);
                    if (camera?.Stop is { IsCancellationRequested: false }) camera.OnOpened?.Invoke();
                });
                // Only channels with Online == true count as online. Example: channels true, null
                // and false give "1/3 online".
                recorder.State = $"{channels.Count(c => c.Online == true)}/{channels.Count} online";
                RefreshTiles();
            }
            catch (Exception ex)
            {
                // Dispose errors are swallowed so the state message is still set. An
                // authentication exception gets its own no-retry message. Client stays null and
                // Attempted stays true.
                try { await client.DisposeAsync(); } catch { }
                recorder.State = ex is HikAuthenticationException
                    ? "Logowanie odrzucone — bez ponawiania"
                    : "Błąd połączenia — połącz ponownie w ustawieniach";
                Status = recorder.Name + ": " + recorder.State;
            }
        }
        finally { Array.Clear(password); recorder.Connecting = false; recorder.Lifecycle.Release(); _connections.Release(); }
    }

    /// <summary>
    /// The cameras shown on the current page, in display order. In focus mode the receivers differ
    /// from this list.
    /// </summary>
    public ObservableCollection<LiveCamera> VisibleTiles { get; } = [];
    /// <summary>
    /// Cameras are interleaved by recorder, then sorted by their saved index. Keys missing from
    /// Order sort last, and the stable OrderBy keeps their interleaved order. Example: Order [b2,
    /// a1] with interleaved a1, b1, a2, b2 yields b2, a1, b1, a2.
    /// </summary>
    public void RefreshTiles()
    {
        var desired = LiveStartupGate.Interleave(
                VisibleRecorders.SelectMany(r => r.Cameras).Where(Included), c => c.Recorder.Device.Id)
            .OrderBy(c => Preferences.Order.IndexOf(c.Key) is var i && i >= 0 ? i : int.MaxValue)
            .ToArray();
        // Cameras dropping out of Tiles have their receiver cancelled. The drain is tracked in
        // _retiring rather than awaited.
        foreach (var old in Tiles.Where(c => !desired.Contains(c)).ToArray())
        { Retire(old); Tiles.Remove(old); }
        // Inserting or moving item by item ensures Tiles[i] equals desired[i] after each step. The
        // collection is changed in place instead of being cleared and refilled.
        for (var i = 0; i < desired.Length; i++)
        {
            var camera = desired[i]; var current = Tiles.IndexOf(camera);
            if (current < 0) Tiles.Insert(i, camera);
            else if (current != i) Tiles.Move(current, i);
        }
        UpdatePage();
        Changed(nameof(Empty)); NotifyConnections();
    }

    /// <summary>
    /// The linked source lets both CloseAsync, through _lifetime, and Retire, through Stop, end
    /// this receiver.
    /// </summary>
    private void Start(LiveCamera camera)
    {
        camera.Stop = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        camera.Run = Receive(camera, camera.Stop.Token);
    }
    /// <summary>
    /// Resets counters, waits for a startup slot, then reads JPEGs through the camera's stream
    /// policy. The policy may substitute the main stream and reports the effective kind and whether
    /// the switch was automatic.
    /// </summary>
    private async Task Receive(LiveCamera camera, CancellationToken ct, HikStreamKind kind = HikStreamKind.Sub)
    {
        camera.Frames = 0; camera.Playing = false;
        camera.OpenMilliseconds = null; camera.FirstFrameMilliseconds = null;
        camera.Details = "Oczekiwanie na pierwszą klatkę";
        var elapsed = Stopwatch.StartNew();
        IDisposable? startup = null;
        var actualKind = kind;
        var quality = "Pomocniczy";
        try
        {
            camera.State = "W kolejce do uruchomienia";
            // Prevent the initially visible wall from deliberately opening
            // many NVR video connections in the same instant. The gate is
            // released as soon as the first video payload is available.
            startup = await _startup.EnterAsync(ct);
            // Invoked by the opened observer from ConnectAsync. It frees the startup slot as soon
            // as the device reports the stream open, before any frame arrives.
            camera.OnOpened = () => { startup?.Dispose(); startup = null; camera.OpenMilliseconds = elapsed.Elapsed.TotalMilliseconds; camera.State = "Połączono — oczekiwanie na obraz"; };
            await foreach (var jpeg in camera.StreamPolicy.ReadAsync(k => camera.Recorder.Client!.ReadJpegsAsync(camera.Channel.NvrChannel, k, ct), requested: kind,
                selected: (effective, automatic) => { actualKind = effective; quality = automatic ? "Główny — brak pomocniczego" : effective == HikStreamKind.Sub ? "Pomocniczy" : "HD · główny"; camera.State = "Łączenie · " + quality; }, ct: ct))
            {
                // The first frame also frees the slot if no open notification came first.
                ct.ThrowIfCancellationRequested(); startup?.Dispose(); startup = null;
                camera.Image = ProtocolViewModel.Image(jpeg);
                // Counters are deliberately visible: opening, retrying and
                // decoding are otherwise indistinguishable from a hang.
                camera.Frames++;
                if (camera.Frames == 1) { camera.FirstFrameMilliseconds = elapsed.Elapsed.TotalMilliseconds; camera.Playing = true; camera.State = quality; }
                // Details are rewritten on the first frame and then every 25th, for example frames
                // 1, 25 and 50.
                if (camera.Frames == 1 || camera.Frames % 25 == 0)
                    camera.Details = $"Kanał NVR {camera.Channel.NvrChannel} · {actualKind} · {camera.Frames} klatek · {elapsed.Elapsed.TotalSeconds:F1} s";
            }
            if (!ct.IsCancellationRequested) camera.State = "Transmisja zakończona";
        }
        catch (Exception ex)
        {
            // Failures caused by cancellation are silent. Others are described on the tile and
            // copied to Status.
            if (!ct.IsCancellationRequested)
            {
                var error = LiveFailure.Describe(ex);
                camera.State = error;
                camera.Details = $"{camera.Caption} · kanał NVR {camera.Channel.NvrChannel} · {actualKind} · {camera.Frames} klatek · {elapsed.Elapsed.TotalSeconds:F1} s · {error}.";
                Status = camera.Details;
                // Device status 0x1E hands the recorder to RecoverSession instead of leaving only
                // the error on the tile.
                if (ex is HikCommandException { DeviceStatus: 0x1E }) RecoverSession(camera.Recorder);
            }
        }
        finally { startup?.Dispose(); camera.OnOpened = null; camera.Playing = false; camera.MegabitsPerSecond = 0; }
    }

    /// <summary>
    /// Stop and Run are detached before cancelling, so the camera looks idle at once and
    /// ApplyPageAsync may Start it again. The old loop drains in the background, and its token
    /// source is disposed only after the loop ends. Callers can await the returned drain.
    /// </summary>
    private Task Retire(LiveCamera c)
    {
        FocusAudio.ResetStream(c.Key);
        var stop = c.Stop; var run = c.Run;
        c.Stop = null; c.Run = null;
        stop?.Cancel();
        var task = DrainAsync();
        _retiring.Add(task);
        // Pruning after the add keeps the list bounded without dropping the task just added.
        _retiring.RemoveAll(t => t.IsCompleted);
        return task;

        async Task DrainAsync()
        {
            try { if (run is not null) await run; }
            catch { }
            finally { stop?.Dispose(); }
        }
    }

    /// <summary>
    /// Stops every video receiver and waits for it to drain, keeping the
    /// authenticated recorder connections. Call <see cref="Resume"/> to
    /// restart the selected page.
    /// </summary>
    public async Task SuspendAsync()
    {
        // Silence focused audio before the receivers drain.
        FocusAudio.Select(null);
        // Bumping the page version makes any queued ApplyPageAsync return at its version check,
        // instead of starting receivers during suspension.
        _suspended = true;
        _pageVersion++;
        await _pageWork;
        // Each retire is awaited in turn, so no receive loop remains when this loop finishes.
        foreach (var camera in AllCameras()) await Retire(camera);
        foreach (var camera in AllCameras()) camera.Playing = false;
        // Preserve an explicit focus request made while the inactive tab
        // drained. Otherwise rebuild and restart the selected page.
        if (_suspended || _closing) return;
        // Reached only if Resume cleared the flag while receivers drained. The page is rebuilt and
        // restarted here.
        UpdatePage();
        await _pageWork;
    }

    /// <summary>
    /// Re-enables scheduling and restarts video for the selected page.
    /// </summary>
    public void Resume()
    {
        // After close, resuming does nothing. Otherwise the refresh runs UpdatePage, which
        // schedules receivers again.
        if (_closing) return;
        _suspended = false;
        RefreshTiles();
    }

    public async Task SetHdAsync(LiveCamera camera, bool hd)
    {
        // Transition keeps ApplyPageAsync from starting this camera while its stream kind is being
        // switched.
        camera.Transition = true;
        try
        {
            // The old receiver is fully drained before a new one starts, so the camera never holds
            // two loops.
            await Retire(camera);
            // A new receiver starts only if the camera is still on screen. In focus mode that
            // means the focused camera; otherwise it must be on the page and selected. Its
            // recorder must also be visible and connected.
            if (_closing || _suspended ||
                (_focusOpen ? camera != FocusedCamera : !VisibleTiles.Contains(camera) || !camera.Selected) ||
                !camera.Recorder.Visible || camera.Recorder.Client is null)
                return;
            // Remembered so FocusAsync and EndFocusAsync know to retire this receiver and restart
            // it on the sub stream.
            if (_focusOpen && camera == FocusedCamera) _focusHd = hd;
            camera.Stop = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            camera.Run = Receive(camera, camera.Stop.Token, hd ? HikStreamKind.Main : HikStreamKind.Sub);
        }
        finally { camera.Transition = false; }
    }

    /// <summary>
    /// Takes only the recorder's Lifecycle lock, so CloseAsync can call it while holding
    /// _connections.
    /// </summary>
    public async Task DisconnectAsync(LiveRecorder r)
    {
        await r.Lifecycle.WaitAsync();
        try
        {
            await Task.WhenAll(r.Cameras.Select(Retire));
            // A disconnect may win the race with an in-flight ConnectAsync.
            // Hold the recorder-specific lifecycle exclusive so the session
            // cannot be committed after its camera rows have been retired.
            var client = r.Client; r.Client = null;
            if (client is not null)
            {
                // Attempted is cleared only when a client existed. A recorder whose attempt failed
                // keeps Attempted set.
                r.Attempted = false; try { await client.DisposeAsync(); } catch { }
            }
            r.Cameras.Clear();
            r.State = "Niepołączony";
            // Camera rows are removed, so RefreshTiles drops them from Tiles and pages.
            RefreshTiles();
        }
        finally { r.Lifecycle.Release(); }
    }

    /// <summary>
    /// Dragging places the source just before the target. Example: Tiles a, b, c with empty Order
    /// become order [a, b, c]. Move(c, a) removes c and inserts it at a's index 0, giving [c, a,
    /// b].
    /// </summary>
    public void Move(string source, string target)
    {
        var src = Tiles.FirstOrDefault(c => c.Key == source); var dst = Tiles.FirstOrDefault(c => c.Key == target);
        if (src is null || dst is null || ReferenceEquals(src, dst)) return;
        var order = Preferences.Order.ToList();
        // Persist the order already displayed before inserting the newly
        // dragged item. The first save otherwise kept only the new camera,
        // so the next refresh restored a different first page.
        foreach (var camera in Tiles) if (!order.Contains(camera.Key)) order.Add(camera.Key);
        order.Remove(source); order.Insert(order.IndexOf(target), source);
        Preferences.Order = order;
        // Custom pages are explicit membership lists. Keep their page order
        // in sync with Recorder mode, but never create or remove a camera.
        if (CustomMode && CurrentCustomPage is { } page &&
            page.Cameras.Contains(source) && page.Cameras.Contains(target))
        {
            page.Cameras.Remove(source);
            page.Cameras.Insert(page.Cameras.IndexOf(target), source);
        }
        Save(); RefreshTiles();
    }
    /// <summary>
    /// Writes the whole preference object, the same shape ImportAsync parses.
    /// </summary>
    public string Export() => JsonSerializer.Serialize(Preferences, new JsonSerializerOptions { WriteIndented = true });
    /// <summary>
    /// A read-only snapshot for support. The page number is shown one-based, and each camera entry
    /// includes its timing, frame and bitrate counters.
    /// </summary>
    public string DiagnosticsJson() => JsonSerializer.Serialize(new
    {
        applicationVersion = "0.8.2-preview.1",
        viewMode = Preferences.ViewMode,
        selectedRecorder = SelectedLiveRecorder?.Name,
        layout = LayoutKey,
        page = _page + 1,
        pages = _pageCount,
        generatedAt = DateTimeOffset.UtcNow,
        recorders = Recorders.Select(r => new
        {
            id = r.Device.Id,
            name = r.Name,
            state = r.State,
            recoveryAttempted = r.RecoveryAttempted,
            sessionRejected = r.SessionRejected,
            cameras = r.Cameras.Select(c => new
            {
                c.Name,
                displayChannel = c.Channel.DisplayNumber,
                nvrChannel = c.Channel.NvrChannel,
                c.Channel.Online,
                c.Channel.RemoteChannel,
                c.Channel.StreamMode,
                c.Channel.NameDeviceStatus,
                c.State,
                c.Frames,
                c.OpenMilliseconds,
                c.FirstFrameMilliseconds,
                c.Playing,
                c.MegabitsPerSecond,
                c.Pinned,
                c.Details
            }).ToArray()
        }).ToArray()
    }, new JsonSerializerOptions { WriteIndented = true });
    /// <summary>
    /// Parsing or saving throws before any state changes, so an invalid import leaves the board and
    /// the settings file as they were.
    /// </summary>
    public async Task ImportAsync(string json)
    {
        var preferences = LivePreferenceStore.Parse(json);
        // Persist only after the import is known valid. Loading a process
        // with a bad settings file must not immediately destroy that file.
        _store.Save(preferences);
        Preferences = preferences;
        foreach (var recorder in Recorders)
        {
            recorder.RefreshPreferences();
            // Recorders hidden by the imported settings lose their session first. Visible,
            // unattempted ones connect at the end.
            if (!recorder.Visible) await DisconnectAsync(recorder);
        }
        EnsureCustomPages(); SyncVisible();
        Changed(nameof(Layout)); Changed(nameof(Language)); NotifyPaging(); NotifyViews();
        foreach (var recorder in VisibleRecorders.ToArray()) if (!recorder.Attempted) await ConnectAsync(recorder);
    }
    // NVR status 0x1E rejects the session. Refresh it once: close it, then
    // authenticate a fresh session. A repeat rejection within two minutes
    // stops the cameras instead of retrying.
    private void RecoverSession(LiveRecorder recorder)
    {
        if (_closing) return;
        // Marked rejected first so the summary stops counting this recorder as authenticated, even
        // when no recovery follows.
        recorder.SessionRejected = true;
        NotifyConnections();
        // A recovery already in flight handles this rejection.
        if (!recorder.RecoverySettled.IsCompleted) return;
        if (recorder.RecoveryAttempted && Stopwatch.GetElapsedTime(recorder.LastRecoveryStamp) < TimeSpan.FromMinutes(2))
        {
            recorder.State = "Sesja odrzucona ponownie — połącz w Ustawieniach";
            // Cancelling only the tokens ends the receive loops but keeps their rows and the
            // client.
            foreach (var camera in recorder.Cameras) camera.Stop?.Cancel();
            return;
        }
        recorder.RecoveryAttempted = true;
        recorder.LastRecoveryStamp = Stopwatch.GetTimestamp();
        recorder.State = "Sesja odrzucona 0x1E — jedno odświeżenie";
        // RecoverySettled lets CloseAsync and later rejections wait on this recovery.
        recorder.RecoverySettled = RecoverAsync();

        async Task RecoverAsync()
        {
            try
            {
                // Let the UI unwind its own call stack before replacing
                // the session.
                await Task.Yield();
                if (_closing) return;
                await DisconnectAsync(recorder);
                if (_closing || !recorder.Visible) return;
                // The recovering flag keeps RecoveryAttempted set, so a rejection right after
                // reconnecting hits the two-minute stop.
                await ConnectAsync(recorder, recovering: true);
            }
            catch (Exception ex) { Status = "Odświeżenie sesji zakończone: " + ex.GetType().Name; }
        }
    }
    /// <summary>
    /// Order matters. Audio is disposed, then closing is flagged and the lifetime cancelled, which
    /// stops receivers and aborts logins. Pending focus, page, rotation and recovery work is then
    /// awaited. Holding the connection gate, it disconnects every recorder and waits for every
    /// drain.
    /// </summary>
    public async Task CloseAsync()
    {
        FocusAudio.Dispose();
        _closing = true; _lifetime.Cancel(); await _focusWork; await _pageWork;
        if (_rotationTask is not null) await _rotationTask;
        // A live session may still be inside its one corrective 0x1E
        // recovery. Shut the UI down only after that operation completes.
        foreach (var recorder in Recorders.ToArray()) await recorder.RecoverySettled;
        await _connections.WaitAsync();
        try
        {
            foreach (var recorder in Recorders.ToArray()) await DisconnectAsync(recorder);
            await Task.WhenAll(_retiring.ToArray());
        }
        finally { _connections.Release(); }
    }

    // Focus is deliberately transient: it is never serialized and is not
    // part of the page/capacity model. The current grid keeps its pins,
    // albums and scheduler state; Exit restores that grid without replaying
    // focused custom-page indexes through SelectedCustomPage.
    public LiveCamera? FocusedCamera { get => _focusedCamera; private set { _focusedCamera = value; Changed(nameof(FocusedCamera)); } }
    /// <summary>
    /// Includes every recorder, but hidden recorders have been disconnected and have no camera
    /// rows.
    /// </summary>
    private LiveCamera[] AllCameras() => Recorders.SelectMany(r => r.Cameras).ToArray();
    public LiveCamera? FindCamera(string key) => AllCameras().FirstOrDefault(c => c.Key == key);

    private string? _focusedKey;
    private LiveCamera? _focusedCamera;
    private int _focusVersion;
    private bool _focusHd;
    private Task _focusWork = Task.CompletedTask;
    /// <summary>
    /// Connecting rebuilds camera objects, so the focused camera is found again by key after each
    /// page change.
    /// </summary>
    private void ResolveFocus()
    {
        if (_focusOpen && _focusedKey is { } key)
        {
            FocusedCamera = FindCamera(key);
            FocusAudio.Select(key);
        }
    }

    /// <summary>
    /// Throws at once if the key is unknown. A different previously focused camera has its receiver
    /// cancelled right away. The version bump makes earlier FocusAsync runs return after their
    /// awaits.
    /// </summary>
    public Task FocusCameraAsync(string key)
    {
        var camera = FindCamera(key) ?? throw new InvalidOperationException("Kamera nie jest dostępna na liście rejestratora.");
        if (FocusedCamera is { } current && current.Key != key) current.Stop?.Cancel();
        FocusAudio.Select(key);
        _focusedKey = key; SetFocusOpen(true); FocusedCamera = camera;
        var version = ++_focusVersion; var oldWork = _focusWork;
        _focusWork = FocusAsync();
        return _focusWork;

        async Task FocusAsync()
        {
            // Waits for earlier focus and page work so retiring and starting do not interleave
            // with them.
            await oldWork;
            await _pageWork;
            if (version != _focusVersion || _closing) return;
            // Only the focused camera keeps a receiver.
            foreach (var other in AllCameras().Where(c => c.Key != key))
            {
                await Retire(other);
                if (other.Playing) other.Playing = false;
            }
            if (version != _focusVersion || _closing || _suspended) return;
            var selected = FindCamera(key); FocusedCamera = selected;
            if (selected is null) return;
            // Start always uses the sub stream, so an HD focus receiver is retired first to
            // restart at default quality.
            if (_focusHd) { await Retire(selected); _focusHd = false; }
            if (selected.Channel.Online == false) { Status = "Wybrany kanał jest zgłoszony jako offline przez NVR."; return; }
            if (selected.Recorder.Client is null) { Status = "Najpierw połącz ten rejestrator w Ustawieniach."; return; }
            // A focused camera that already has a live receiver keeps it; otherwise the stale one
            // is drained and a new one started.
            if (selected.Stop is not { IsCancellationRequested: false })
            { await Retire(selected); Start(selected); }
            Status = "Podgląd jednej kamery · " + selected.Caption + ". Siatka wstrzymana.";
        }
    }

    /// <summary>
    /// The version bump cancels any pending focus run. The focused receiver survives only if it is
    /// not HD and its camera is on the restored page. UpdatePage then starts the rest.
    /// </summary>
    public async Task EndFocusAsync()
    {
        // Show the restored grid immediately. The old one-stream surface is
        // drained below and never waits for grid reconnection work or timers.
        FocusAudio.Select(null);
        _focusVersion++; await _focusWork;
        if (FocusedCamera is { } selected && (_focusHd || !VisibleTiles.Contains(selected))) await Retire(selected);
        _focusHd = false; _focusedKey = null; FocusedCamera = null; SetFocusOpen(false); UpdatePage();
        await _pageWork;
    }

    // Capacity is an explicit user/layout choice, deliberately not derived
    // from recorder type.
    public int[] PageSizes { get; } = [1, 2, 4, 5, 6, 8, 9, 16];
    public int[] RotationIntervals { get; } = [10, 20, 30, 60, 120, 180, 300];
    /// <summary>
    /// Returns to the stored size; only values in PageSizes are accepted.
    /// </summary>
    public int PageSize
    {
        get => Preferences.PageSize;
        set
        {
            if (value == PageSize || !PageSizes.Contains(value)) return;
            // Shrinking below the number of pinned tiles is refused. Raising the property makes
            // the bound control revert.
            if (Tiles.Count(c => c.Pinned) > value)
            { Status = "Najpierw odepnij kamery, aby zmniejszyć limit."; Changed(nameof(PageSize)); return; }
            // Closing a page after reducing capacity is an explicit layout
            // choice, not a list toggle. Keep the setter compatible.
            SelectedLayout = LayoutChoices.First(l => l.Capacity == value);
            Changed(nameof(PageSize));
        }
    }
    public bool RotationEnabled
    {
        get => Preferences.RotationEnabled;
        set
        {
            if (value == RotationEnabled) return;
            Preferences.RotationEnabled = value; Save(); Changed(nameof(RotationEnabled));
            // Resetting the timestamp gives the rotation a full interval from now.
            _pageSince = Stopwatch.GetTimestamp();
        }
    }

    public bool BalancedPages
    {
        get => Preferences.BalancedPages;
        set
        {
            if (value == BalancedPages) return;
            // Resets to the first page because page membership may change.
            Preferences.BalancedPages = value; _page = 0; Save();
            Changed(nameof(BalancedPages)); UpdatePage();
        }
    }
    public int RotationSeconds
    {
        get => Preferences.RotationSeconds;
        set
        {
            if (!RotationIntervals.Contains(value) || value == RotationSeconds) return;
            Preferences.RotationSeconds = value; Save(); Changed(nameof(RotationSeconds));
            _pageSince = Stopwatch.GetTimestamp();
        }
    }
    public string PageLabel => $"Strona {_page + 1}/{_pageCount} · {VisibleTiles.Count} kamer";
    public ICommand NextPageCommand { get; private set; } = null!;
    public ICommand PreviousPageCommand { get; private set; } = null!;

    /// <summary>
    /// _page is zero-based. _pageCount is at least 1 in custom mode and comes from the page plan in
    /// recorder mode. _pageVersion is bumped by UpdatePage and SuspendAsync.
    /// </summary>
    private int _page, _pageCount = 1, _pageVersion;
    /// <summary>
    /// _rotationTask stays null until EnsureRotation starts the loop, and CloseAsync awaits it only
    /// when set.
    /// </summary>
    private Task _pageWork = Task.CompletedTask, _rotationTask = null!;
    /// <summary>
    /// The rotation loop measures its interval from this timestamp, which page changes and settings
    /// changes reset.
    /// </summary>
    private long _pageSince = Stopwatch.GetTimestamp();
    private bool _focusOpen;
    private readonly bool _rotationTimer;
    private void InitPaging()
    {
        NextPageCommand = new AsyncCommand(() => ChangePageAsync(1),
            ex => Status = ex.Message);
        PreviousPageCommand = new AsyncCommand(() => ChangePageAsync(-1),
            ex => Status = ex.Message);
    }
    /// <summary>
    /// Opening or closing focus also restarts the rotation interval.
    /// </summary>
    public void SetFocusOpen(bool value) { _focusOpen = value; _pageSince = Stopwatch.GetTimestamp(); }

    public async Task ChangePageAsync(int offset)
    {
        if (_focusOpen) { Status = "Rotacja jest wstrzymana podczas powiększenia kamery."; return; }
        // Wraps in both directions and relies on _pageCount being positive. Example: 3 pages, page
        // 0, offset -1: -1 % 3 = -1, 0 - 1 + 3 = 2, 2 % 3 = 2, the last page. From page 2, offset
        // 1 gives 6 % 3 = 0.
        _page = (_page + offset % _pageCount + _pageCount) % _pageCount;
        NotifyViews(); RefreshTiles();
        await _pageWork;
    }
    public Task WaitForPageAsync() => _pageWork;

    public void ChangePin(LiveCamera camera, bool value)
    {
        // Only pins on the selected recorder count toward its layout capacity. A refused pin
        // refreshes the checkbox so it reverts.
        if (value && Tiles.Count(c => c.Recorder == SelectedLiveRecorder && c.Pinned) >= SelectedLayout.Capacity)
        { Status = "Limit przypiętych kamer został osiągnięty."; camera.RefreshSelection(); return; }
        // Keep the designated picture in place when its first manual pin
        // transition suspends automatic rotation. Remaining visible cameras
        // fill the grid until the pinned item is removed.
        if (RecorderMode && FeaturedLayout && MainCameraKey is null &&
            VisibleTiles.FirstOrDefault() is { } first) Preference(first.Recorder.Device.Id).MainCameraKey = first.Key;
        // The pin set is keyed by camera key and persisted. UpdatePage recomputes the page plan
        // with it.
        if (value) Preferences.Pinned.Add(camera.Key); else Preferences.Pinned.Remove(camera.Key);
        Save(); camera.RefreshSelection(); UpdatePage();
    }
    private void NotifyPaging()
    {
        Changed(nameof(PageSize)); Changed(nameof(RotationEnabled)); Changed(nameof(RotationSeconds)); Changed(nameof(BalancedPages)); Changed(nameof(PageLabel));
    }
    private void UpdatePage()
    {
        // Returns during bulk loading and after close; the page is recomputed later.
        if (_loading || _closing) return;
        LiveCamera[] desired;
        if (RecorderMode)
        {
            // Cameras the recorder reports offline (Online false) are left off the page. Unknown
            // status (null) stays in. The plan may correct the page index, which is written back.
            var page = LivePagePlan<LiveCamera>.Create(
                Tiles.Where(c => c.Recorder == SelectedLiveRecorder && c.Channel.Online != false).ToArray(),
                SelectedLayout.Capacity, _page, c => c.Pinned);
            _page = page.Index; _pageCount = page.Count;
            desired = page.Cameras.ToArray();
        }
        else
        {
            // A custom view may intentionally contain zero channels; it
            // still counts as one page.
            _pageCount = Math.Max(1, Preferences.CustomPages.Count);
            _page = Math.Clamp(_page, 0, _pageCount - 1);
            // A custom page keeps its own camera order. Keys with no tile or an offline channel
            // are dropped, and at most 16 are shown.
            desired = CurrentCustomPage is { } customPage
                ? customPage.Cameras
                .Select(key => Tiles.FirstOrDefault(c => c.Key == key))
                .Where(c => c is not null && c.Channel.Online != false)
                .Cast<LiveCamera>()
                .Take(16)
                .ToArray()
                : [];
        }
        // The authored 4+1 order places the main stream first, then the
        // other three live tiles. Keep a designed main view visible across
        // paging/rotation without changing which cameras are active or the
        // manual display order of its remaining positions.
        if (FeaturedLayout && MainCameraKey is { } main)
            desired = desired.OrderByDescending(c => c.Key == main).ToArray();
        // VisibleTiles is updated synchronously for the UI. Receiver changes happen in
        // ApplyPageAsync, chained after the previous page work and tagged with the new version.
        var previous = _pageWork;
        var version = ++_pageVersion;
        VisibleTiles.Clear();
        foreach (var camera in desired) VisibleTiles.Add(camera);
        Changed(nameof(PageLabel)); Changed(nameof(SelectedCustomPage)); Changed(nameof(LayoutKey)); Changed(nameof(SelectedLayout));
        NotifyConnections();
        foreach (var camera in AllCameras()) camera.RefreshSelection();
        _pageSince = Stopwatch.GetTimestamp();
        _pageWork = ApplyPageAsync();

        async Task ApplyPageAsync()
        {
            try
            {
                await previous;
                if (version != _pageVersion || _closing) return;
                ResolveFocus();
                // In focus mode only the focused camera keeps a receiver. Otherwise every camera
                // on the page does.
                LiveCamera[] receivers = _focusOpen ? FocusedCamera is { } focused ? [focused] : [] : desired;
                // Serialise startup after the previous page has drained.
                // This prevents page A and page B from temporarily holding
                // two receive loops for a bounded camera.
                foreach (var camera in AllCameras().Where(c => !receivers.Contains(c)).ToArray())
                {
                    await Retire(camera);
                    camera.Image = null; camera.Playing = false;
                }
                // Also waits for drains started elsewhere, such as in RefreshTiles or SetHdAsync.
                await Task.WhenAll(_retiring.ToArray());
                // Checked again because a newer page, close or suspend may have arrived during the
                // awaits.
                if (version != _pageVersion || _closing || _suspended) return;
                foreach (var camera in EvteVik.Desktop.Services.LiveStartupGate.Interleave(
                    receivers, c => c.Recorder.Device.Id))
                {
                    // Starts only cameras that are not reported offline, not switching streams,
                    // idle and connected. Interleaving by recorder spreads openings across
                    // recorders at the startup gate.
                    if (camera.Channel.Online != false && !camera.Transition && camera.Stop is null &&
                        camera.Recorder.Client is not null) Start(camera);
                }
            }
            catch (OperationCanceledException) when (_closing) { }
            catch (Exception ex) { Status = "Nie udało się zmienić strony: " + ex.GetType().Name; }
        }
    }
    private void EnsureRotation()
    {
        // Starts the loop at most once, and only when the constructor enabled the timer.
        if (_rotationTimer && _rotationTask is null) _rotationTask = RotateAsync();
    }
    private async Task RotateAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
                if (RotationEnabled && !_suspended && !_focusOpen && _pageCount > 1 && _pageWork.IsCompleted &&
                    Stopwatch.GetElapsedTime(_pageSince).TotalSeconds >= RotationSeconds)
                    await ChangePageAsync(RandomRotation ? Random.Shared.Next(1, _pageCount) : 1);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    public string[] ViewModes { get; } = ["Rejestrator", "Własne strony"];
    public ObservableCollection<LiveCustomPage> CustomPages { get; } = [];
    public string ViewMode
    {
        get => RecorderMode ? ViewModes[0] : ViewModes[1];
        set
        {
            // Mode changes are refused during focus; raising the property reverts the control.
            if (_focusOpen) { Changed(nameof(ViewMode)); return; }
            // The two display strings map to the stored values "Recorder" and "Custom".
            var mode = value == ViewModes[1] ? "Custom" : "Recorder";
            if (mode == Preferences.ViewMode) return;
            Preferences.ViewMode = mode; _page = 0; EnsureCustomPages(); Save(); NotifyViews(); RefreshTiles();
        }
    }
    public bool RecorderMode => Preferences.ViewMode == "Recorder";
    public bool CustomMode => !RecorderMode;
    public LiveRecorder? SelectedLiveRecorder
    {
        // Uses the saved recorder if it is visible, otherwise the first visible one, or null when
        // none is visible.
        get => VisibleRecorders.FirstOrDefault(r => r.Device.Id == Preferences.RecorderId) ?? VisibleRecorders.FirstOrDefault();
        set
        {
            if (value is null) return;
            // Focus mode has exactly one active stream. Selection is a
            // read-only affordance behind the full-screen player; return to
            // the grid before switching recorders, then change pages.
            if (_focusOpen) return;
            Preferences.RecorderId = value.Device.Id; _page = 0; Save(); Changed(nameof(SelectedLiveRecorder)); RefreshTiles();
        }
    }
    /// <summary>
    /// Clamps the index into range. Returns null only when no custom pages exist.
    /// </summary>
    public LiveCustomPage? CurrentCustomPage => Preferences.CustomPages.ElementAtOrDefault(Math.Clamp(_page, 0, Math.Max(0, Preferences.CustomPages.Count - 1)));
    public LiveCustomPage? SelectedCustomPage
    {
        get => CurrentCustomPage;
        set
        {
            if (value is null || !CustomMode || _focusOpen) return;
            var index = Preferences.CustomPages.IndexOf(value);
            // Unknown pages and the page already shown are ignored.
            if (index < 0 || index == _page) return;
            _page = index;
            NotifyViews();
            RefreshTiles();
        }
    }
    public string CustomPageName
    {
        // Names that are blank or longer than 64 characters are ignored. Length is checked before
        // trimming.
        get => CurrentCustomPage?.Name ?? ""; set { if (CurrentCustomPage is { } page && !string.IsNullOrWhiteSpace(value) && value.Length <= 64) { page.Name = value.Trim(); Save(); Changed(nameof(CustomPageName)); } }
    }
    public LiveLayoutChoice[] LayoutChoices { get; } = LiveLayoutChoice.All;
    public LiveLayoutChoice SelectedLayout
    {
        // Custom mode reads the current page's layout and falls back to "16" when there is no
        // page.
        get => LiveLayoutChoice.Find(CustomMode ? CurrentCustomPage?.Layout ?? "16" : Preferences.Layout);
        set
        {
            if (value is null || _focusOpen) { Changed(nameof(SelectedLayout)); return; }
            if (CustomMode && CurrentCustomPage is { } page)
            {
                // A custom page cannot shrink below its camera count. Recorder mode instead checks
                // pinned tiles on the selected recorder.
                if (page.Cameras.Count > value.Capacity)
                { Status = $"Ta strona ma {page.Cameras.Count} kamer. Usuń część zaznaczeń przed zmniejszeniem układu."; Changed(nameof(SelectedLayout)); return; }
                page.Layout = value.Key;
            }
            else
            {
                if (Tiles.Count(c => c.Recorder == SelectedLiveRecorder && c.Pinned) > value.Capacity)
                { Status = "Odepnij część kamer przed zmniejszeniem układu."; Changed(nameof(SelectedLayout)); return; }
                Preferences.Layout = value.Key;
            }
            // PageSize follows the layout capacity in both modes. Only recorder mode returns to
            // the first page.
            Preferences.PageSize = value.Capacity; _page = CustomMode ? _page : 0; Save();
            NotifyViews(); UpdatePage();
        }
    }
    public string LayoutKey => SelectedLayout.Key;
    public bool RandomRotation { get => Preferences.RandomRotation; set { Preferences.RandomRotation = value; Save(); Changed(nameof(RandomRotation)); } }
    public ICommand AddPageCommand { get; private set; } = null!;
    public ICommand DeletePageCommand { get; private set; } = null!;
    private void InitViews()
    {
        AddPageCommand = new AsyncCommand(() =>
        {
            if (_focusOpen) return Task.CompletedTask;
            // At most 100 custom pages. The new page is named after the count and becomes the
            // current page.
            if (Preferences.CustomPages.Count >= 100) { Status = "Osiągnięto limit stron."; return Task.CompletedTask; }
            var page = new LiveCustomPage { Name = $"Widok {Preferences.CustomPages.Count + 1}" };
            Preferences.CustomPages.Add(page); SyncCustomPages(); _page = Preferences.CustomPages.Count - 1; Save(); NotifyViews(); RefreshTiles();
            return _pageWork;
        }, ex => Status = ex.Message);
        DeletePageCommand = new AsyncCommand(() =>
        {
            if (_focusOpen) return Task.CompletedTask;
            // Removing the last custom page leaves one empty page behind.
            if (CurrentCustomPage is { } current) Preferences.CustomPages.Remove(current);
            // Deleting the last page leaves a fresh empty page, so at least one page always
            // exists.
            if (Preferences.CustomPages.Count == 0) Preferences.CustomPages.Add(new LiveCustomPage { Name = "Widok 1" });
            _page = Math.Min(_page, Preferences.CustomPages.Count - 1);
            SyncCustomPages();
            Save();
            NotifyViews();
            RefreshTiles();
            return _pageWork;
        }, ex => Status = ex.Message);
    }
    /// <summary>
    /// Applies only in custom mode with no pages. Selected, non-offline cameras are interleaved by
    /// recorder and split into pages of 16. Example: 20 cameras give pages of 16 and 4, and none
    /// gives one empty page.
    /// </summary>
    private void EnsureCustomPages()
    {
        // A configuration without custom pages gets camera pages built from
        // the selected online channels. Once a custom view exists, the saved
        // state is authoritative.
        if (CustomMode && Preferences.CustomPages.Count == 0)
        {
            var assigned = LiveStartupGate.Interleave(
                    VisibleRecorders.SelectMany(r => r.Cameras)
                        .Where(c => Preferences.IsSelected(c.Recorder.Device.Id, c.Channel.NvrChannel) && c.Channel.Online != false),
                    c => c.Recorder.Device.Id)
                .Select(c => c.Key).ToArray();
            foreach (var chunk in assigned.Chunk(16))
                Preferences.CustomPages.Add(new LiveCustomPage { Name = $"Widok {Preferences.CustomPages.Count + 1}", Cameras = [.. chunk] });
            if (Preferences.CustomPages.Count == 0) Preferences.CustomPages.Add(new LiveCustomPage { Name = "Widok 1" });
        }
        SyncCustomPages();
    }
    /// <summary>
    /// Mirrors Preferences.CustomPages into the bound collection after any add, remove or replace.
    /// </summary>
    private void SyncCustomPages()
    {
        CustomPages.Clear();
        foreach (var page in Preferences.CustomPages) CustomPages.Add(page);
    }
    private void NotifyViews()
    {
        Changed(nameof(ViewMode)); Changed(nameof(RecorderMode)); Changed(nameof(CustomMode));
        Changed(nameof(SelectedLiveRecorder)); Changed(nameof(CurrentCustomPage)); Changed(nameof(SelectedCustomPage));
        Changed(nameof(CustomPageName)); Changed(nameof(SelectedLayout)); Changed(nameof(LayoutKey));
        Changed(nameof(FeaturedLayout)); Changed(nameof(ViewHelp)); Changed(nameof(RandomRotation));
        foreach (var camera in Recorders.SelectMany(r => r.Cameras)) camera.RefreshSelection();
    }
    /// <summary>
    /// Recorder mode uses the persistent per-channel selection. Custom mode uses membership of the
    /// current page only.
    /// </summary>
    internal bool CameraSelected(LiveCamera c) => RecorderMode
        ? Preferences.IsSelected(c.Recorder.Device.Id, c.Channel.NvrChannel)
        : CurrentCustomPage?.Cameras.Contains(c.Key) == true;
    internal void SelectCamera(LiveCamera c, bool selected)
    {
        if (CustomMode && CurrentCustomPage is { } page)
        {
            if (selected)
            {
                // A custom page cannot hold more cameras than its layout capacity. A refused add
                // refreshes the checkbox to revert it.
                if (page.Cameras.Count >= SelectedLayout.Capacity)
                { Status = "Strona jest pełna. Wybierz większy układ albo dodaj nową stronę."; c.RefreshSelection(); return; }
                page.Cameras.Add(c.Key);
            }
            else
            {
                page.Cameras.Remove(c.Key);
                // Removing the main camera clears the main choice, so no missing key stays
                // designated.
                if (page.MainCameraKey == c.Key) page.MainCameraKey = null;
            }
        }
        else { Preference(c.Recorder.Device.Id).Channels[c.Channel.NvrChannel] = selected; }
        c.RefreshSelection(); Save(); RefreshTiles();
    }

    public bool FeaturedLayout => LayoutKey is "4+1" or "1+7";
    public string ViewHelp => CustomMode
        ? "Checkbox po lewej: dodaj / usuń z tej strony · × lub prawy klik: usuń · ★: główna w 4+1 / 1+7 · ⋮⋮: kolejność · zapis automatyczny"
        : "Pinezka: utrzymaj kamerę między stronami rejestratora · ★: duże pole w układzie 4+1 / 1+7";
    // Recorder and custom pages intentionally keep separate large-camera
    // choices. Returning to either view restores its own designated camera.
    private string? MainCameraKey => CustomMode ? CurrentCustomPage?.MainCameraKey : SelectedLiveRecorder is { } recorder ? Preference(recorder.Device.Id).MainCameraKey : null;
    /// <summary>
    /// In a featured layout, the main camera is whichever tile comes first. UpdatePage puts the
    /// designated main camera there when it is on the page.
    /// </summary>
    public bool IsMainCamera(LiveCamera camera) => FeaturedLayout && VisibleTiles.FirstOrDefault() == camera;
    public void MakeMainCamera(LiveCamera camera)
    {
        // Ignored during focus, outside featured layouts, and for cameras not on the current page.
        if (_focusOpen || !FeaturedLayout || !VisibleTiles.Contains(camera)) return;
        if (CustomMode && CurrentCustomPage is { } page) page.MainCameraKey = camera.Key;
        else Preference(camera.Recorder.Device.Id).MainCameraKey = camera.Key;
        Save(); UpdatePage(); Status = camera.Name + " — kamera w dużym polu. Pinezka i wybór stron bez zmian.";
    }
    public void RemoveFromCustomPage(LiveCamera camera)
    {
        // Acts only on cameras in the current custom page; other pages keep the camera.
        if (_focusOpen || !CustomMode || CurrentCustomPage?.Cameras.Contains(camera.Key) != true) return;
        SelectCamera(camera, false);
        Status = camera.Name + " — usunięto tylko z bieżącej strony. Możesz dodać ponownie checkboxem po lewej.";
    }
    private bool Included(LiveCamera c)
        => RecorderMode ? c.Selected : Preferences.CustomPages.Any(p => p.Cameras.Contains(c.Key));
}
