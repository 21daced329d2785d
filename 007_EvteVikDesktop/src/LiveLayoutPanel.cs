/*
 * Lays out live tiles by index. The layout key and the panel's size go to
 * LiveLayoutChoice.Rectangles, and child i is measured and arranged in rectangle i. Children past
 * the end get an empty size and rectangle, so they take no room.
 */
using System.Windows;
using System.Windows.Controls;
using EvteVik.Desktop.Services;

namespace EvteVik.Desktop;

/// <summary>Places the live tiles at LiveLayoutChoice.Rectangles(LayoutKey, its size); tiles beyond them get no room.</summary>
public sealed class LiveLayoutPanel : Panel
{
    /// <summary>
    /// Defaults to "16"; a change triggers both measure and arrange.
    /// </summary>
    public static readonly DependencyProperty LayoutKeyProperty = DependencyProperty.Register(nameof(LayoutKey), typeof(string), typeof(LiveLayoutPanel),
        new FrameworkPropertyMetadata("16", FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));
    public string LayoutKey { get => (string)GetValue(LayoutKeyProperty); set => SetValue(LayoutKeyProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded dimension, as inside a scroll viewer, counts as 0, and the panel asks for
        // exactly the space it was given.
        var size = new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        var rectangles = LiveLayoutChoice.Rectangles(LayoutKey, size);
        for (var i = 0; i < InternalChildren.Count; i++) InternalChildren[i].Measure(i < rectangles.Length ? rectangles[i].Size : new Size());
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var rectangles = LiveLayoutChoice.Rectangles(LayoutKey, finalSize);
        for (var i = 0; i < InternalChildren.Count; i++) InternalChildren[i].Arrange(i < rectangles.Length ? rectangles[i] : new Rect());
        return finalSize;
    }
}
