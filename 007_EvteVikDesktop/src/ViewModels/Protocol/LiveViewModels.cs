/*
 * Provides two observable view models for a live view: a recorder that holds its cameras and a
 * connection state, and a camera that exposes stream status, image and statistics. Visibility,
 * expansion, selection and pin flags live in preferences on the shared board rather than in fields
 * here, so their setters write through the board and their getters read back from it. Setters for
 * state, playing and bitrate also notify the board, which lets board-level connection and traffic
 * views follow each change. The refresh methods re-raise change events so bindings reread the
 * values the board holds.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using EvteVik.Desktop.Services;
using IxveLia.CCTV.Recording;
using IxveLia.CCTV.Storage;
using IxveLia.HikProtocol;

namespace EvteVik.Desktop.ViewModels.Protocol;

public sealed class LiveRecorder : Observable
{
    private LiveBoard _board;
    internal ILiveConnection? Client;
    internal bool Attempted, Connecting;
    /// <summary>
    /// Single-slot semaphore that admits at most one holder at a time.
    /// </summary>
    internal readonly SemaphoreSlim Lifecycle = new(1, 1);
    internal long LastRecoveryStamp;
    public IxveLia.CCTV.Core.Models.NvrDevice Device { get; }
    public string Name => Device.ToString();
    public ObservableCollection<LiveCamera> Cameras { get; }
    public Task VisibilitySettled { get; internal set; } = Task.CompletedTask;
    public Task RecoverySettled { get; internal set; } = Task.CompletedTask;
    public bool RecoveryAttempted { get; internal set; }
    public bool SessionRejected { get; internal set; }
    private string _state;
    /// <summary>
    /// The board is notified after every assignment, whether or not the value actually changed.
    /// </summary>
    public string State { get => _state; set { Set(ref _state, value); _board.NotifyConnections(); } }
    public LiveRecorder(
        IxveLia.CCTV.Core.Models.NvrDevice device,
        LiveBoard board)
    {
        _board = board;
        Device = device;
        Cameras = [];
        _state = "Niepołączony";
    }
    public bool Visible
    {
        get => _board.Preference(Device.Id).Visible;
        set
        {
            // Returning early on an unchanged value skips the save and the board callback;
            // Expanded has no such guard and saves on every assignment.
            if (Visible == value) return;
            _board.Preference(Device.Id).Visible = value;
            Changed(nameof(Visible));
            // The preference is saved before the board is told about the visibility change.
            _board.Save();
            _board.VisibilityChanged(this);
        }
    }
    public bool Expanded
    {
        get => _board.Preference(Device.Id).Expanded;
        set
        {
            _board.Preference(Device.Id).Expanded = value;
            Changed(nameof(Expanded));
            _board.Save();
        }
    }
    /// <summary>
    /// Neither flag has a backing field here, so change events are raised by hand; each camera
    /// likewise re-announces its selection, pin and main flags.
    /// </summary>
    internal void RefreshPreferences()
    {
        Changed(nameof(Visible));
        Changed(nameof(Expanded));
        foreach (var camera in Cameras) camera.RefreshSelection();
    }
}
public sealed class LiveCamera : Observable
{
    private LiveBoard _board;
    private string _state;
    private BitmapSource? _image;
    private string _details;
    internal Action? OnOpened;
    private double _megabits;
    private bool _playing;
    internal CancellationTokenSource? Stop;
    internal Task? Run;
    internal bool Transition;
    public LiveRecorder Recorder { get; }
    public HikChannel Channel { get; }
    /// <summary>
    /// Joins the recorder device id and the NVR channel number, and pin lookups use this same key.
    /// </summary>
    public string Key => LivePreferences.ChannelKey(
        Recorder.Device.Id, Channel.NvrChannel);
    /// <summary>
    /// A blank or whitespace name falls back to the display number, so display number 3 yields
    /// "Kanał 3".
    /// </summary>
    public string Name =>
        !string.IsNullOrWhiteSpace(Channel.Name)
            ? Channel.Name
            : $"Kanał {Channel.DisplayNumber}";
    public string Caption => $"{Name} · {Recorder.Name}";
    public string State { get => _state; set => Set(ref _state, value); }
    public bool Selected
    {
        get => _board.CameraSelected(this);
        // Asks the board to change the selection only when the requested value differs from the
        // current one.
        set { if (Selected != value) _board.SelectCamera(this, value); }
    }
    public BitmapSource? Image
    { get => _image; set => Set(ref _image, value); }
    public string Details { get => _details; set => Set(ref _details, value); }
    public bool IsMain => _board.IsMainCamera(this);
    public bool Pinned
    {
        get => _board.Preferences.Pinned.Contains(Key);
        set { if (value != Pinned) _board.ChangePin(this, value); }
    }
    public long Frames
    {
        get;
        internal set;
    }
    public double? OpenMilliseconds
    {
        get;
        internal set;
    }
    public double? FirstFrameMilliseconds
    {
        get;
        internal set;
    }
    public double MegabitsPerSecond
    {
        get => _megabits;
        // Every rate update also notifies the board, so board-level traffic notifications follow
        // each change.
        internal set { Set(ref _megabits, value); _board.NotifyTraffic(); }
    }
    public LiveStreamPolicy StreamPolicy { get; } = new();
    public bool Playing
    {
        get => _playing;
        internal set { Set(ref _playing, value); _board.NotifyConnections(); }
    }
    public LiveCamera(
        LiveRecorder recorder,
        HikChannel channel,
        LiveBoard board)
    {
        _board = board;
        Recorder = recorder;
        Channel = channel;
        // State and details start from values that LiveChannelStatus derives from the channel
        // itself.
        _state = LiveChannelStatus.Initial(channel);
        _details = LiveChannelStatus.Evidence(channel);
    }
    internal void RefreshSelection()
    {
        Changed(nameof(Selected));
        Changed(nameof(Pinned));
        Changed(nameof(IsMain));
    }
}
