using System.Globalization;
using IxveLia.HikProtocol;

namespace EvteVik.Desktop.ViewModels.Protocol;

/// <summary>A recorder channel in the recordings workspace.</summary>
public sealed class Camera(HikChannel channel) : Observable
{
    private bool _selected;
    public HikChannel Channel { get; } = channel;
    public string Label => string.IsNullOrWhiteSpace(Channel.Name) ? $"Kanał {Channel.DisplayNumber}" : Channel.Name;
    public bool Online => Channel.Online == true;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public override string ToString() => Label;
}

/// <summary>The searched camera and range that playback, seeking and export work on.</summary>
public sealed record ArchiveContext(Camera Camera, HikNvrTime From, HikNvrTime To);

public static class DesktopTime
{
    /// <summary>The recorder's wall clock on a date: the clock as HH:MM:SS or HH:MM; anything else
    /// is a FormatException.</summary>
    public static HikNvrTime Build(DateTime date, string clock)
    {
        var time = TimeSpan.ParseExact((clock ?? "").Trim(), [@"hh\:mm\:ss", @"hh\:mm"], CultureInfo.InvariantCulture);
        return new HikNvrTime(DateTime.SpecifyKind(date.Date + time, DateTimeKind.Unspecified));
    }
}
