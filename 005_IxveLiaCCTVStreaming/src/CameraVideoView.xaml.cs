/*
 * Hosts one camera view that switches between a libVLC video host and a WinForms PictureBox whose
 * window handle a native SDK can draw into, with an idle panel shown otherwise. The view owns an
 * RtspPlayerController: on load it creates a MediaPlayer from the shared VlcRuntime library and
 * attaches it, and each controller state change rewrites the overlay text as the title plus the
 * status.
 */
using System.Windows;
using System.Windows.Controls;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using WinFormsColor = System.Drawing.Color;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsPictureBox = System.Windows.Forms.PictureBox;
using WpfColor = System.Windows.Media.Color;

namespace IxveLia.CCTV.Streaming;

public partial class CameraVideoView : UserControl
{
    /// <summary>
    /// The change callback does nothing, so assigning Title directly leaves the overlay stale until
    /// the next rebuild; SetTitle refreshes it.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(CameraVideoView), new PropertyMetadata("Brak kamery", (_, _) => { }));

    private readonly WinFormsPictureBox _sdkBox;

    public RtspPlayerController Controller { get; }

    public CameraVideoView()
    {
        Controller = new RtspPlayerController();
        _sdkBox = new WinFormsPictureBox
        {
            BackColor = WinFormsColor.Black,
            Dock = WinFormsDockStyle.Fill
        };

        InitializeComponent();

        // SdkHost exists only after InitializeComponent, so the box is attached here rather than
        // where it is created.
        SdkHost.Child = _sdkBox;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Controller events can come from player callbacks off the UI thread, so the overlay write
        // is passed through the Dispatcher.
        Controller.StateChanged += (_, _) =>
            Dispatcher.Invoke(() => Overlay.Text = BuildOverlay());
    }

    /// <summary>Uchwyt panelu dla natywnego SDK (WinForms PictureBox).</summary>
    public nint SdkHwnd => _sdkBox.IsHandleCreated ? _sdkBox.Handle : _sdkBox.Handle;

    public void ShowSdkSurface()
    {
        SdkHost.Visibility = Visibility.Visible;
        VideoHost.Visibility = Visibility.Collapsed;
        IdlePanel.Visibility = Visibility.Collapsed;
        Controller.Status = "native";
        Overlay.Text = BuildOverlay();
    }

    public void ShowMediaSurface()
    {
        SdkHost.Visibility = Visibility.Collapsed;
        VideoHost.Visibility = Visibility.Visible;
        IdlePanel.Visibility = Visibility.Collapsed;
        Overlay.Text = BuildOverlay();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        VlcRuntime.Ensure();
        // Loaded can fire again when the control is reloaded, and the null check keeps the first
        // MediaPlayer instead of creating another. If libVLC failed to load, no player is attached
        // and Play reports the library as unavailable.
        if (VlcRuntime.Instance != null && VideoHost.MediaPlayer == null)
        {
            var mp = new MediaPlayer(VlcRuntime.Instance);
            VideoHost.MediaPlayer = mp;
            Controller.Attach(mp);
        }

        Overlay.Text = BuildOverlay();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // This only stops playback; the player stays attached for the next Loaded.
        Controller.Stop();
    }

    private string BuildOverlay() => $"{Title}  •  {Controller.Status}";

    public void SetTitle(string title)
    {
        Title = title;
        Overlay.Text = BuildOverlay();
    }
}
