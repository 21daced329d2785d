// Stand-in for a renderer: LibVLCSharp.WPF is not served here. This control only holds the
// MediaPlayer that CameraVideoView hands it; it draws no video.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
