using System.Windows.Media.Imaging;

namespace EvteVik.Desktop.ViewModels.Protocol;

/// <summary>One picture in the recordings workspace's live or replay grid.</summary>
public sealed class Tile(string title) : Observable
{
    private BitmapSource? _image;
    public string Title { get; } = title;
    public BitmapSource? Image { get => _image; set => Set(ref _image, value); }
}
