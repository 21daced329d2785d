/*
 * Code-behind for the main window of a camera viewer: it connects window lifetime, tab switches
 * and user gestures to ProtocolViewModel and its Board, which hold the camera state and do the
 * device work. Startup loads devices and then either replays a sample or loads the live board;
 * minimizing the window or leaving the first tab suspends the board, and coming back resumes it. A
 * focus window for one camera is built in code on demand and kept in shared fields so later clicks
 * reuse it. Its camera switches, HD toggles and shutdown are serialised through one semaphore.
 * Interface text is switched between Polish and English by walking the element trees and swapping
 * strings from a fixed table.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using EvteVik.Desktop.Services;
using EvteVik.Desktop.ViewModels.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvteVik.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pointer position at mouse-down, in window coordinates, compared in DragMove against the
    /// system drag thresholds.
    /// </summary>
    Point _dragOrigin;
    /// <summary>
    /// Key of the camera whose tile was pressed; null when no drag is pending, and cleared as soon
    /// as a drag starts.
    /// </summary>
    string? _dragKey;

    /// <summary>
    /// The single open camera focus window, or null; OpenCameraFocus reuses it instead of opening a
    /// second one.
    /// </summary>
    Window? _cameraWindow;
    /// <summary>
    /// Order of camera keys that the mouse wheel steps through in the focus window; replaced on
    /// every OpenCameraFocus call.
    /// </summary>
    CameraNavigator? _cameraNavigation;
    /// <summary>
    /// Label for the set of cameras being browsed, shown in the focus window hint.
    /// </summary>
    string _cameraScope = "";
    /// <summary>
    /// Per element and property, the original Polish text captured on first translation, so
    /// switching back to Polish can restore it after English text has replaced it.
    /// </summary>
    readonly Dictionary<DependencyObject, Dictionary<DependencyProperty, string>> _originalText = new();
    /// <summary>
    /// Set while the focus window exists so a later focus request can switch its camera without
    /// rebuilding it; cleared when that window closes.
    /// </summary>
    Func<string, System.Threading.Tasks.Task>? _navigateCamera;
    readonly ViewModels.Protocol.ProtocolViewModel _vm;
    /// <summary>
    /// _closed lets the second, programmatic Close pass the Closing handler; _timelineAttached
    /// keeps the timeline handlers from being added twice.
    /// </summary>
    bool _closed, _timelineAttached;

    public MainWindow(ViewModels.Protocol.ProtocolViewModel vm)
    {
        // InitializeComponent can raise SelectionChanged handlers before _vm is assigned, which is
        // why those handlers check _vm for null.
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Loaded += async (_, _) =>
        {
            // The archive tab is shown only when the session allows archive access; ConnectArchive
            // checks the same flag again.
            ArchiveTab.Visibility = App.Services.GetRequiredService<AppSession>().CanArchive ? Visibility.Visible : Visibility.Collapsed;
            // Devices and users load first. With exactly three command-line entries (the program
            // path, "--sample" and a path) a recorded sample is replayed instead of loading the
            // live board. Translation runs last so the loaded content is translated too.
            try { await vm.LoadDevicesAsync(); await LoadUsersAsync(); var args = Environment.GetCommandLineArgs(); if (args.Length == 3 && args[1] == "--sample") await vm.ReplaySampleAsync(args[2]); else await vm.Board.LoadAsync(true); ApplyLanguage(); }
            catch (Exception ex) { vm.Status = "Nie udało się wczytać urządzeń: " + ex.Message; }
        };
        StateChanged += async (_, _) =>
        {
            try
            {
                // Minimizing stops live reception; restoring resumes it only when the live tab
                // (index 0) is selected, so a restored window on another tab stays suspended.
                if (WindowState == WindowState.Minimized)
                {
                    await vm.Board.SuspendAsync();
                }
                else
                {
                    if (WorkspaceTabs.SelectedIndex == 0) vm.Board.Resume();
                }
            }
            catch (Exception ex)
            {
                vm.Status = ex.Message;
            }
        };
        Closing += async (_, e) =>
        {
            // The second pass, posted from the finally block below with _closed set, lets the
            // window actually close.
            if (_closed) return;
            // The first close is cancelled so the board and the view model can be shut down
            // asynchronously before the window goes away.
            e.Cancel = true;
            try
            {
                await vm.Board.CloseAsync();
                await vm.CloseAsync();
            }
            catch (Exception ex)
            {
                vm.Status = "Zamykanie połączenia: " + ex.Message;
            }
            finally
            {
                // The close is re-issued through the dispatcher, after this Closing event has
                // finished, and it runs even when shutdown failed, so the window always closes in
                // the end.
                Dispatcher.BeginInvoke(() =>
                {
                    _closed = true;
                    Close();
                });
            }
        };
    }

    void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Deferred through the dispatcher so the language change is applied after the selection
        // has been committed to the bound view model.
        if (_vm != null)
            Dispatcher.BeginInvoke(new Action(ApplyLanguage));
    }

    /// <summary>
    /// Translates every TextBlock text, header and content string found in the visual and logical
    /// trees of this window, in either direction, using the stored originals.
    /// </summary>
    void ApplyLanguage()
    {
        if (_vm == null) return;
        var visited = new HashSet<DependencyObject>();
        void Translate(DependencyObject obj, DependencyProperty prop)
        {
            // Data-bound values come from the view model and are left alone; overwriting them
            // would fight the binding.
            if (BindingOperations.IsDataBound(obj, prop)) return;
            if (!_originalText.TryGetValue(obj, out var map)) _originalText[obj] = map = new();
            if (!map.TryGetValue(prop, out var baseText))
            {
                // Only strings that are keys of the English table are captured, so untranslatable
                // text and non-string content are skipped. Capture happens once, while the element
                // still shows Polish.
                if (obj.GetValue(prop) is not string text || !English.ContainsKey(text)) return;
                map[prop] = baseText = text;
            }
            // Example: a TextBlock first seen with "Kamera" stores that as its base; with Language
            // "en" it shows "Camera", and with any other language it gets "Kamera" back.
            var translated = _vm.Board.Language == "en" ? English.GetValueOrDefault(baseText, baseText) : baseText;
            // SetCurrentValue changes the value without replacing any binding or style on the
            // property; the equality check avoids needless property changes.
            if (!Equals(obj.GetValue(prop), translated)) obj.SetCurrentValue(prop, translated);
        }
        void Walk(DependencyObject obj)
        {
            // Elements reachable through both the visual and the logical tree are handled only
            // once.
            if (!visited.Add(obj)) return;
            if (obj is TextBlock) Translate(obj, TextBlock.TextProperty);
            if (obj is HeaderedContentControl) Translate(obj, HeaderedContentControl.HeaderProperty);
            // ComboBoxItem content is excluded and keeps its text in both languages.
            if (obj is ContentControl content && content is not ComboBoxItem)
                Translate(obj, ContentControl.ContentProperty);
            // Both trees are walked: the visual tree reaches template parts, and the logical tree
            // reaches content that is not yet rendered, such as unselected tabs.
            if (obj is Visual) for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) Walk(VisualTreeHelper.GetChild(obj, i));
            foreach (var child in LogicalTreeHelper.GetChildren(obj))
                if (child is DependencyObject dependency) Walk(dependency);
        }
        Walk(this);
    }

    void RecorderNodeSelected(object s, MouseButtonEventArgs e)
    {
        // A recorder node click changes the board selection only while recorder mode is on.
        if (_vm.Board.RecorderMode && (s as FrameworkElement)?.DataContext is LiveRecorder r) _vm.Board.SelectedLiveRecorder = r;
    }

    void DeleteCustomPage(object s, RoutedEventArgs e)
    {
        // Deletion needs explicit confirmation; anything other than Yes leaves the page.
        if (MessageBox.Show(this, "Usunąć bieżącą stronę podglądu? Kamery i konfiguracja NVR pozostaną bez zmian.", "Własne strony",
            MessageBoxButton.YesNo) == MessageBoxResult.Yes) _vm.Board.DeletePageCommand.Execute(null);
    }

    async void ExportDiagnostics(object s, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Diagnostyka kanałów|*.json", FileName = "IxveLia-live-diagnostics.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Whatever DiagnosticsJson returns is written as is; write failures end up in the
            // status text.
            await File.WriteAllTextAsync(dialog.FileName, _vm.Board.DiagnosticsJson());
            _vm.Status = "Zapisano diagnostykę kanałów bez haseł i obrazu.";
        }
        catch (Exception ex) { _vm.Status = ex.Message; }
    }

    async void ExportView(object s, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Ustawienia widoku IxveLia|*.json", FileName = "IxveLia-widok.json" };
        if (dialog.ShowDialog(this) != true) return;
        // The exported layout JSON comes from Board.Export and replaces any existing file at the
        // chosen path.
        try { await File.WriteAllTextAsync(dialog.FileName, _vm.Board.Export()); _vm.Status = "Wyeksportowano układ i zaznaczenia, bez haseł."; }
        catch (Exception ex) { _vm.Status = ex.Message; }
    }

    async void ImportView(object s, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Ustawienia widoku IxveLia|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        // Import replaces the current order, selections and view settings, so it asks for
        // confirmation first.
        if (MessageBox.Show(this, "Zastąpić bieżącą kolejność, zaznaczenia i ustawienia widoku wybranym plikiem?", "Import widoku",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            // Files over 2 × 1024 × 1024 = 2,097,152 bytes are rejected before reading; the
            // exception reaches the catch below and is reported with the import failure prefix.
            if (new FileInfo(dialog.FileName).Length > 2 * 1024 * 1024) throw new InvalidDataException("Plik jest zbyt duży.");
            var board = _vm.Board;
            var json = await File.ReadAllTextAsync(dialog.FileName);
            await board.ImportAsync(json);
            // Imported settings can change what is shown, so the language is applied again to the
            // new elements.
            ApplyLanguage();
            _vm.Status = "Zaimportowano ustawienia widoku.";
        }
        catch (Exception ex) { _vm.Status = "Import nie powiódł się: " + ex.Message; }
    }

    void RemoveCustomCamera(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.DataContext is LiveCamera camera) _vm.Board.RemoveFromCustomPage(camera);
        // Marked handled so the click does not also reach the tile underneath and open the focus
        // window.
        e.Handled = true;
    }

    void MakeMainCamera(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.DataContext is LiveCamera camera) _vm.Board.MakeMainCamera(camera);
        e.Handled = true;
    }

    /// <summary>
    /// Rebuilds the tile's context menu each time it opens, so items match the board modes and
    /// camera state at that moment.
    /// </summary>
    void CameraMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LiveCamera camera) return;
        // An existing menu is reused and emptied rather than replaced.
        var menu = element.ContextMenu ?? new ContextMenu();
        menu.Items.Clear();
        if (_vm.Board.CustomMode)
        {
            var item = new MenuItem { Header = "Usuń z tej strony" };
            item.Click += (_, _) => _vm.Board.RemoveFromCustomPage(camera);
            menu.Items.Add(item);
        }
        if (_vm.Board.FeaturedLayout)
        {
            // Disabled for the camera that already fills the large field.
            var item = new MenuItem { Header = "Ustaw w dużym polu", IsEnabled = !camera.IsMain };
            item.Click += (_, _) => _vm.Board.MakeMainCamera(camera);
            menu.Items.Add(item);
        }
        if (_vm.Board.RecorderMode)
        {
            // The item text reflects the current pin state, and clicking flips it.
            var item = new MenuItem { Header = camera.Pinned ? "Odepnij z kolejnych stron" : "Utrzymaj na stronach rejestratora" };
            item.Click += (_, _) => camera.Pinned = !camera.Pinned;
            menu.Items.Add(item);
        }
        element.ContextMenu = menu;
    }

    void DragStart(object sender, MouseButtonEventArgs e)
    {
        _dragOrigin = e.GetPosition(this);
        // Only a press on a camera tile arms a drag; a press elsewhere clears any earlier key.
        _dragKey = (sender as FrameworkElement)?.DataContext is LiveCamera camera ? camera.Key : null;
    }

    void DragMove(object sender, MouseEventArgs e)
    {
        if (_dragKey == null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(this);
        // The drag starts only after the pointer moves past the system drag distance on at least
        // one axis, so ordinary clicks do not become drags.
        if (Math.Abs(p.X - _dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - _dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        string key = _dragKey;
        // Cleared before DoDragDrop, which runs its own loop until the drop ends, so further moves
        // within the same press cannot start a second drag.
        _dragKey = null;
        // Only the camera key travels, under a custom data format that TileDrop reads back.
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("IxveLia.Camera", key), DragDropEffects.Move);
    }

    void TileDrop(object sender, DragEventArgs e)
    {
        // Drops that carry no camera key or land on something other than a camera tile are
        // ignored.
        if (e.Data.GetData("IxveLia.Camera") is string source && (sender as FrameworkElement)?.DataContext is LiveCamera target)
        {
            // Moves the dragged camera to the position of the target tile, identified by keys.
            _vm.Board.Move(source, target.Key);
            e.Handled = true;
        }
    }

    async void FocusCamera(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LiveCamera clicked)
        {
            e.Handled = true;
            // From a tile, the wheel browses the cameras currently visible on the board.
            await OpenCameraFocus(clicked, _vm.Board.VisibleTiles.Select(c => c.Key), "Kamery bieżącego widoku");
        }
    }

    async void FocusCameraFromTree(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LiveCamera clicked)
        {
            e.Handled = true;
            // From the tree, the wheel browses every camera of the clicked camera's recorder.
            await OpenCameraFocus(clicked, clicked.Recorder.Cameras.Select(c => c.Key), $"Rejestrator: {clicked.Recorder.Name}");
        }
    }

    /// <summary>
    /// Opens or reuses the focus window for one camera. On first use it builds the window and its
    /// controls in code and stores the navigation delegate and window in fields. Later calls only
    /// switch the camera through that delegate.
    /// </summary>
    async Task OpenCameraFocus(LiveCamera camera, IEnumerable<string> keys, string scope)
    {
        // Navigation and scope are replaced even when the window already exists, so the wheel
        // follows the newest click.
        _cameraNavigation = new CameraNavigator(keys, camera.Key);
        _cameraScope = scope;
        if (_cameraWindow != null)
        {
            if (_navigateCamera != null) await _navigateCamera(camera.Key);
            _cameraWindow.Activate();
            return;
        }
        // Scaling is centred on the image, so a zoomed image overflows the viewport equally on
        // each side.
        var image = new Image { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(.5, .5) };
        image.SetBinding(Image.SourceProperty, new Binding("FocusedCamera.Image") { Source = _vm.Board });
        var scale = new ScaleTransform(1, 1);
        var translation = new TranslateTransform();
        // Scale comes before translation in the group, so the pan offset is in viewport pixels and
        // is not multiplied by the zoom.
        var transform = new TransformGroup();
        transform.Children.Add(scale);
        transform.Children.Add(translation);
        image.RenderTransform = transform;
        var viewport = new Grid { Background = Brushes.Black, ClipToBounds = true };
        viewport.Children.Add(image);
        var zoom = new DigitalZoom();
        var pan = new DigitalPan();
        Point? panOrigin = null;
        // Computes the size the image actually shows at with uniform fitting, then passes the pan
        // limits to DigitalPan and copies its position into the translation.
        void ApplyTransform(double dx = 0, double dy = 0)
        {
            double viewWidth = viewport.ActualWidth, viewHeight = viewport.ActualHeight, imageWidth = viewWidth, imageHeight = viewHeight;
            // Without a usable bitmap the displayed image is taken as the full viewport size.
            if (image.Source is BitmapSource source && source.PixelWidth > 0 && source.PixelHeight > 0)
            {
                // Example: a 1000×500 viewport and a 1920×1080 bitmap give fit = min(0.521, 0.463)
                // = 0.463, so the shown image is about 889×500 pixels.
                double fit = Math.Min(viewWidth / source.PixelWidth, viewHeight / source.PixelHeight);
                imageWidth = source.PixelWidth * fit;
                imageHeight = source.PixelHeight * fit;
            }
            // Each limit is half the amount by which the zoomed image exceeds the viewport, or
            // zero when it fits. In the example at zoom 2: (1778 − 1000) / 2 ≈ 389 horizontally,
            // and (1000 − 500) / 2 = 250 vertically.
            pan.Move(dx, dy,
                Math.Max(0, (imageWidth * zoom.Factor - viewWidth) / 2),
                Math.Max(0, (imageHeight * zoom.Factor - viewHeight) / 2));
            translation.X = pan.X;
            translation.Y = pan.Y;
            image.Cursor = zoom.Factor > 1 ? Cursors.SizeAll : Cursors.Arrow;
        }
        image.MouseLeftButtonDown += (__, args) =>
        {
            // Panning is only possible while zoomed in; at 1× the click is left unhandled.
            if (zoom.Factor <= 1) return;
            panOrigin = args.GetPosition(viewport);
            // Capturing the mouse keeps move and release events coming when the pointer leaves the
            // image during a pan.
            image.CaptureMouse();
            args.Handled = true;
        };
        image.MouseMove += (__, args) =>
        {
            if (panOrigin is not { } origin || args.LeftButton != MouseButtonState.Pressed) return;
            var p = args.GetPosition(viewport);
            // The pan is incremental: each move passes only the delta since the last position, and
            // then that position becomes the new origin.
            ApplyTransform(p.X - origin.X, p.Y - origin.Y);
            panOrigin = p;
        };
        image.MouseLeftButtonUp += (__, args) =>
        {
            if (panOrigin == null) return;
            panOrigin = null; image.ReleaseMouseCapture(); args.Handled = true;
        };
        // Losing capture, for example to another window, ends the pan so a later move without a
        // press does nothing.
        image.LostMouseCapture += (_, _) => panOrigin = null;
        // A resized viewport changes the pan limits, so the current pan is recomputed.
        viewport.SizeChanged += (_, _) => ApplyTransform();
        var zoomBar = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(225, 20, 31, 45)),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(6), Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed
        };
        var zoomPanel = new StackPanel { Orientation = Orientation.Horizontal };
        zoomBar.Child = zoomPanel;
        var minus = new Button { Content = "−", Width = 40, Height = 34, ToolTip = "Oddal obraz (zoom cyfrowy)" };
        var zoomLabel = new TextBlock { Width = 58, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White };
        var plus = new Button { Content = "+", Width = 40, Height = 34, ToolTip = "Przybliż obraz (zoom cyfrowy)" };
        var reset = new Button { Content = "1:1", Height = 34, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Przywróć cały kadr" };
        zoomPanel.Children.Add(minus); zoomPanel.Children.Add(zoomLabel); zoomPanel.Children.Add(plus); zoomPanel.Children.Add(reset);
        viewport.Children.Add(zoomBar);
        // Applies the zoom factor to the scale, updates the label (1.5 shows as "1.50×") and
        // re-applies the pan, whose limits shrink as the zoom goes down.
        void UpdateZoom()
        {
            scale.ScaleX = scale.ScaleY = zoom.Factor;
            zoomLabel.Text = zoom.Factor.ToString("0.00") + "×";
            // The buttons are enabled for factors above 1 and below 8.
            minus.IsEnabled = zoom.Factor > 1; plus.IsEnabled = zoom.Factor < 8;
            ApplyTransform();
        }
        minus.Click += (_, _) => { zoom.Step(-1); UpdateZoom(); };
        plus.Click += (_, _) => { zoom.Step(+1); UpdateZoom(); };
        // Resetting returns both the zoom and the pan to their starting state.
        reset.Click += (_, _) => { zoom.Reset(); pan.Reset(); UpdateZoom(); };
        UpdateZoom();
        // The zoom bar is shown only while the pointer is over the viewport.
        viewport.MouseEnter += (_, _) => zoomBar.Visibility = Visibility.Visible;
        viewport.MouseLeave += (_, _) => zoomBar.Visibility = Visibility.Collapsed;
        var hd = new ToggleButton
        {
            Content = "HD", ToolTip = "Strumień główny tylko dla tej kamery", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8),
            Style = (Style)FindResource("LiveHdToggle")
        };
        var speaker = new ToggleButton
        {
            Width = 42,
            Height = 36,
            Margin = new Thickness(4, 8, 4, 8),
            Visibility = Visibility.Collapsed,
            Style = (Style)FindResource("LiveHdToggle")
        };
        var speakerIcon = new Grid { Width = 20, Height = 20 };
        speakerIcon.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 1,7 L 5,7 L 10,3 L 10,17 L 5,13 L 1,13 Z"),
            Fill = Brushes.White
        });
        var waves = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 13,6 C 17,8 17,12 13,14 M 16,3 C 22,7 22,13 16,17"),
            Stroke = Brushes.White,
            StrokeThickness = 1.5
        };
        speakerIcon.Children.Add(waves);
        var slash = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 1,1 L 19,19"),
            Stroke = Brushes.White,
            StrokeThickness = 2
        };
        speakerIcon.Children.Add(slash);
        speaker.Content = speakerIcon;
        // Copies the focus audio state onto the speaker button: hidden without audio, and showing
        // waves when sound is on or a slash when it is muted.
        void RefreshSpeaker()
        {
            var state = _vm.Board.FocusAudio.State;
            speaker.Visibility = state.Available ? Visibility.Visible : Visibility.Collapsed;
            speaker.IsChecked = state.Enabled;
            slash.Visibility = state.Enabled ? Visibility.Collapsed : Visibility.Visible;
            waves.Visibility = state.Enabled ? Visibility.Visible : Visibility.Collapsed;
            // The ?? binds weaker than +, so an error message replaces the whole tooltip;
            // otherwise it is the action text, a separator and the codec.
            speaker.ToolTip = state.Error ?? (state.Enabled ? "Wycisz dźwięk" : "Włącz dźwięk") + " · " + state.Codec;
            System.Windows.Automation.AutomationProperties.SetName(speaker, state.Enabled ? "Wycisz dźwięk kamery" : "Włącz dźwięk kamery (wyciszony)");
        }
        speaker.Click += (_, _) =>
        {
            // IsChecked has already been toggled by the click, so it holds the state the user
            // asked for.
            _vm.Board.FocusAudio.Enable(speaker.IsChecked == true);
            RefreshSpeaker();
        };
        var close = new Button { Content = "✕", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8) };
        var name = new TextBlock { Margin = new Thickness(14, 8, 14, 2) };
        name.SetBinding(TextBlock.TextProperty, new Binding("FocusedCamera.Caption") { Source = _vm.Board });
        var hint = new TextBlock { Margin = new Thickness(14, 0, 14, 8), Foreground = Brushes.LightSteelBlue, FontSize = 11 };
        var details = new StackPanel();
        details.Children.Add(name); details.Children.Add(hint);
        var bar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(20, 31, 45)) };
        DockPanel.SetDock(close, Dock.Right); bar.Children.Add(close);
        DockPanel.SetDock(speaker, Dock.Right); bar.Children.Add(speaker);
        DockPanel.SetDock(hd, Dock.Right); bar.Children.Add(hd);
        bar.Children.Add(details);
        var state = new TextBlock { Margin = new Thickness(10), Foreground = Brushes.LightSteelBlue };
        state.SetBinding(TextBlock.TextProperty, new Binding("FocusedCamera.State") { Source = _vm.Board });
        DockPanel.SetDock(bar, Dock.Top);
        var panel = new DockPanel(); panel.Children.Add(bar); DockPanel.SetDock(state, Dock.Bottom); panel.Children.Add(state); panel.Children.Add(viewport);
        var window = new Window { Owner = this, Width = 1100, Height = 720, MinWidth = 640, MinHeight = 420, Background = Brushes.Black, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        window.SetBinding(Window.TitleProperty, new Binding("FocusedCamera.Caption") { Source = _vm.Board });
        _cameraWindow = window;
        // The gate lets only one of camera rendering, the HD switch and ending the focus session
        // run against the board at a time.
        var gate = new System.Threading.SemaphoreSlim(1, 1);
        bool closing = false;
        // Incremented by every navigation and by closing; a render that finds a newer value after
        // waiting is stale and does nothing.
        int navigationVersion = 0;
        var lifecycle = new DeferredClose();
        // Audio state is not bound, so the speaker button is refreshed by polling every 250 ms.
        var audioTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        audioTimer.Tick += (_, _) => RefreshSpeaker();
        audioTimer.Start();
        async System.Threading.Tasks.Task RenderFocusedCameraAsync(string key)
        {
            // The version is taken before waiting, so during quick wheel scrolling only the most
            // recent camera is rendered once the earlier calls have released the gate.
            int version = ++navigationVersion;
            // Audio is muted and HD is locked right away, before waiting for the gate, so the
            // previous camera stops playing sound during the switch.
            _vm.Board.FocusAudio.Enable(false);
            RefreshSpeaker();
            hd.IsEnabled = false;
            await gate.WaitAsync();
            try
            {
                if (closing || version != navigationVersion) return;
                // Each new camera starts with HD off and no zoom or pan.
                hd.IsChecked = false; zoom.Reset(); pan.Reset(); UpdateZoom();
                await _vm.Board.FocusCameraAsync(key);
                // The hint shows the scope and the navigator's position for this camera.
                hint.Text = _cameraScope + " · " + _cameraNavigation?.Position + " · Kółko myszy: poprzednia / następna kamera";
            }
            catch (Exception ex) { _vm.Status = ex.Message; }
            finally
            {
                gate.Release();
                // Only the newest render re-enables HD, so a stale call cannot unlock it while a
                // newer switch is still pending.
                if (!closing && version == navigationVersion) hd.IsEnabled = true;
            }
        }
        _navigateCamera = RenderFocusedCameraAsync;
        window.PreviewMouseWheel += async (_, args) =>
        {
            // The wheel is always consumed so no inner control scrolls. A null result from the
            // navigator means there is nowhere to move.
            args.Handled = true;
            if (closing) return;
            if (_cameraNavigation?.Wheel(args.Delta) is { } next) await RenderFocusedCameraAsync(next);
        };
        hd.Click += async (_, _) =>
        {
            hd.IsEnabled = false;
            await gate.WaitAsync();
            try
            {
                // The request uses the state the button has just toggled to; if it fails, the
                // button is unchecked again.
                if (!closing && _vm.Board.FocusedCamera is { } current) await _vm.Board.SetHdAsync(current, hd.IsChecked == true);
            }
            catch (Exception ex) { _vm.Status = ex.Message; hd.IsChecked = false; }
            finally { gate.Release(); if (!closing) hd.IsEnabled = true; }
        };
        close.Click += (_, _) => window.Close();
        window.KeyDown += (_, key) => { if (key.Key == Key.Escape) window.Close(); };
        window.Closing += async (_, args) =>
        {
            // The first close is cancelled so focus can end; the close is allowed through once
            // lifecycle.AllowClose is true.
            if (lifecycle.AllowClose) return;
            args.Cancel = true;
            // Setting closing and bumping the version make pending renders and HD clicks stop
            // early.
            closing = true; navigationVersion++;
            audioTimer.Stop(); _vm.Board.FocusAudio.Enable(false);
            await lifecycle.RequestAsync(async () =>
            {
                // Ending focus waits on the gate, so it runs only after any render or HD switch in
                // progress has finished.
                await gate.WaitAsync();
                try { await _vm.Board.EndFocusAsync(); }
                finally { gate.Release(); }
            }, action => window.Dispatcher.BeginInvoke(action), () =>
            {
                // The shared fields are cleared so the next focus request builds a fresh window,
                // and then the window is closed again.
                _cameraWindow = null; _navigateCamera = null; _cameraNavigation = null;
                window.Close();
            }, ex => _vm.Status = ex.Message);
        };
        // The board is told that focus is open before the window appears and the first camera is
        // rendered.
        _vm.Board.SetFocusOpen(true);
        window.Show();
        await RenderFocusedCameraAsync(camera.Key);
    }

    async void WorkspaceChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors inside the tabs, so only changes whose
        // source is the tab control itself are handled.
        if (_vm == null || e.Source != WorkspaceTabs) return;
        try
        {
            // Leaving the live tab closes the focus window and suspends live reception.
            if (WorkspaceTabs.SelectedIndex != 0)
            {
                _cameraWindow?.Close();
                await _vm.Board.SuspendAsync();
            }
            else if (WorkspaceTabs.SelectedIndex == 0)
            {
                // Coming back to live view first stops the view model's other activity and then
                // reloads devices before live reception resumes.
                await _vm.StopAsync();
                await _vm.Board.ReloadDevicesAsync(true);
                _vm.Board.Resume();
                _vm.Status = "Podgląd oszczędny: odbierane są tylko kamery bieżącej strony.";
            }
            ApplyLanguage();
        }
        catch (Exception ex) { _vm.Status = ex.Message; }
    }

    async void ConnectArchive(object sender, RoutedEventArgs e)
    {
        // The saved password is read as an array so it can be wiped in the finally block whatever
        // the outcome, including the early return.
        var secret = _vm.ReadSavedPassword();
        try
        {
            // The permission is checked here too, not only through the tab's visibility; the
            // exception's message ends up in the status text.
            if (!App.Services.GetRequiredService<AppSession>().CanArchive)
                throw new UnauthorizedAccessException("Brak dostępu do nagrań.");
            // An empty saved password stops the connection attempt and asks for one to be stored
            // in settings.
            if (secret.Length == 0)
            {
                _vm.Status = "Brak hasła NVR. Administrator może je zapisać w Ustawieniach → Rejestratory.";
                return;
            }
            await _vm.ConnectAsync(secret);
        }
        catch (Exception ex) { _vm.Status = ex.Message; }
        finally { Array.Clear(secret); }
    }

    Task LoadUsersAsync() => Task.CompletedTask;

    void OpenExportFolder(object sender, RoutedEventArgs e)
    {
        // Explorer is opened only once the last export exists as a file.
        if (!File.Exists(_vm.LastExport))
        {
            _vm.Status = "Najpierw pobierz nagranie. Folder będzie dostępny po zakończeniu zapisu.";
            return;
        }
        // The "/select," argument makes Explorer open the folder with the exported file
        // highlighted; the full path is passed as a single argument.
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { "/select," + Path.GetFullPath(_vm.LastExport) } });
    }

    void TimelineLoaded(object sender, RoutedEventArgs e)
    {
        // The Loaded event can fire again, for example when a tab is shown again, so handlers are
        // attached only once.
        if (_timelineAttached || sender is not Slider slider) return;
        _timelineAttached = true;
        // Registered with handledEventsToo set to true so the handlers still run when the slider's
        // own handling has already marked the mouse events handled.
        slider.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(TimelineBegin), true);
        slider.AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(TimelineEnd), true);
        // Keys that move the slider start a scrub on key down and commit it on key up, just as the
        // mouse press and release do.
        slider.AddHandler(PreviewKeyDownEvent, new KeyEventHandler((_, key) =>
        { if (key.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Right) _vm.BeginTimelineScrub(); }), true);
        slider.AddHandler(PreviewKeyUpEvent, new KeyEventHandler(async (_, key) =>
        {
            if (key.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Right)
                try { await _vm.CommitTimelineScrubAsync(); } catch (Exception ex) { _vm.Status = ex.Message; }
        }), true);
    }
    /// <summary>
    /// Marks the start of a scrub; the matching commit runs on mouse up.
    /// </summary>
    void TimelineBegin(object sender, MouseButtonEventArgs e) => _vm.BeginTimelineScrub();
    async void TimelineEnd(object sender, MouseButtonEventArgs e)
    {
        // Commits the position the user scrubbed to; failures go to the status text.
        try { await _vm.CommitTimelineScrubAsync(); }
        catch (Exception ex) { _vm.Status = ex.Message; }
    }

    void Fullscreen(object sender, MouseButtonEventArgs e)
    {
        // Only a double click on an image that has a source opens the full-screen view.
        if (e.ClickCount != 2 || sender is not Image { Source: not null } source) return;
        var image = new Image { Stretch = Stretch.Uniform };
        // Bound to the clicked image's Source rather than copied, so the full-screen view follows
        // updates to the original image.
        image.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Source") { Source = source });
        var window = new Window { Owner = this, WindowStyle = WindowStyle.None, WindowState = WindowState.Maximized, Background = Brushes.Black, Content = image };
        window.KeyDown += (_, key) => { if (key.Key == Key.Escape) window.Close(); };
        // Any mouse button or Escape closes the full-screen view.
        window.MouseDown += (_, _) => window.Close();
        window.Show();
    }

    /// <summary>
    /// Polish-to-English text table used by ApplyLanguage. Keys must match the displayed text
    /// exactly, line breaks included; text that has no key stays untranslated in both languages.
    /// </summary>
    static readonly Dictionary<string, string> English = new()
    {
        ["Podgląd na żywo"]="Live view", ["Nagrania"]="Recordings", ["Ustawienia"]="Settings", ["Rejestratory"]="Recorders", ["Użytkownicy"]="Users", ["Język i widok"]="Language and layout",
        ["Język interfejsu"]="Interface language", ["REJESTRATORY I KAMERY"]="RECORDERS AND CAMERAS", ["REJESTRATOR"]="RECORDER", ["Adres IP lub nazwa hosta"]="IP address or hostname",
        ["Użytkownik"]="Username", ["Hasło"]="Password", ["Nazwa rejestratora"]="Recorder name", ["Zapamiętaj hasło w Windows"]="Remember password in Windows",
        ["Zapisz rejestrator"]="Save recorder", ["Nowy rejestrator"]="New recorder", ["Usuń wybrany rejestrator"]="Delete selected recorder", ["Połącz z podglądem"]="Connect live view",
        ["Rejestratory na stronie głównej"]="Recorders on home page", ["Pokaż na stronie głównej"]="Show on home page",
        ["Podgląd wszystkich zaznaczonych kamer · strumień pomocniczy"]="All selected cameras · substream",
        ["Twoje kamery. Podgląd i nagrania w jednym miejscu."]="Your cameras. Live view and recordings in one place.",
        ["Zmiany zapisują się automatycznie. Każdy rejestrator ma osobną sesję TCP 8000."]="Changes are saved automatically. Each recorder has its own TCP 8000 session.",
        ["Dodaj rejestratory w Ustawieniach i zaznacz: Pokaż na stronie głównej.\nKliknij kafelek, aby powiększyć. Przeciągnij uchwyt ⋮⋮, aby zmienić kolejność."]="Add recorders in Settings and enable Show on home page.\nClick a tile to enlarge it. Drag the ⋮⋮ handle to reorder cameras.",
        ["Eksportuj widok"]="Export layout", ["Importuj widok"]="Import layout", ["Użytkownicy aplikacji HIKusPOKus"]="HIKusPOKus users", ["Konta aplikacji są niezależne od kont rejestratorów."]="Application accounts are separate from recorder accounts.",
        ["Nazwa"]="Name", ["Hasło nowego użytkownika"]="New user password", ["Dodaj użytkownika"]="Add user", ["Usuń użytkownika"]="Delete user", ["Połącz archiwum"]="Connect recordings",
        ["Rozłącz archiwum"]="Disconnect recordings", ["Znajdź nagranie"]="Find recordings", ["Wybierz kamerę i przedział. Godziny zgodne z zegarem rejestratora."]="Select camera and time range. Times follow the recorder clock.",
        ["Kamera"]="Camera", ["Od"]="From", ["Do"]="To", ["Znajdź i odtwórz"]="Find and play", ["◀│ Klatka wstecz"]="◀│ Previous frame", ["│▶ Klatka dalej"]="│▶ Next frame", ["■ Zatrzymaj"]="■ Stop",
        ["Zapisz JPG"]="Save JPG", ["Zapisz ten przedział MP4"]="Save range as MP4", ["Anuluj zapis"]="Cancel export", ["Otwórz folder"]="Open folder", ["Zmień wybranego"]="Update selected user",
        ["Hasło (puste przy edycji: bez zmiany)"]="Password (leave blank to keep current)", ["Układ, kolejność kamer i zaznaczenia są zapisywane na bieżąco. Eksport widoku nie zawiera haseł ani adresów rejestratorów; na innym komputerze wymaga tych samych identyfikatorów rejestratorów."]="Layout, camera order and selections are saved automatically. Layout exports contain no passwords or recorder addresses. Import on another computer requires the same recorder identifiers.",
    };
}
