/*
 * Lists the live-view layouts with their tile counts and turns a layout key and panel size into
 * tile rectangles. Keys 4+1 and 1+7 have fixed shapes with one large tile; every other key becomes
 * a grid.
 */
using System.Windows;

namespace EvteVik.Desktop.Services;

public sealed record LiveLayoutChoice(string Key, int Capacity)
{
    public static LiveLayoutChoice[] All { get; } =
    [
        new("1", 1), new("2", 2), new("4", 4), new("4+1", 5), new("6", 6),
        new("8", 8), new("1+7", 8), new("9", 9), new("16", 16)
    ];
    public string Label => Key == "1+7" ? "1 duża + 7" : Key;
    /// <summary>
    /// An unknown key falls back to the last entry, the 16-tile layout.
    /// </summary>
    public static LiveLayoutChoice Find(string key) => All.FirstOrDefault(l => l.Key == key) ?? All[^1];
    public static Rect[] Rectangles(string key, Size size)
    {
        var (w, h, list) = (Math.Max(0, size.Width), Math.Max(0, size.Height), new List<Rect>());
        if (key == "4+1")
        {
            list.Add(new(0, 0, w / 2, h));
            for (var i = 0; i < 4; i++) list.Add(new(w / 2 + i % 2 * w / 4, i / 2 * h / 2, w / 4, h / 2));
        }
        else if (key == "1+7")
        {
            // One tile covers three quarters of each dimension. Four small tiles run down the
            // right edge and three along the bottom.
            list.Add(new(0, 0, w * 3 / 4, h * 3 / 4));
            for (var i = 0; i < 4; i++) list.Add(new(w * 3 / 4, i * h / 4, w / 4, h / 4));
            for (var i = 0; i < 3; i++) list.Add(new(i * w / 4, h * 3 / 4, w / 4, h / 4));
        }
        else
        {
            var capacity = Find(key).Capacity;
            // A panel 1500 or more wide uses six columns for six or more tiles. For example, key 8
            // on a 1200x800 panel gives 4 columns and 2 rows.
            var columns = capacity >= 6 && w >= 1500 ? 6 : capacity switch
            {
                1 => 1,
                2 => w >= h ? 2 : 1,
                4 or 6 => w >= h ? capacity == 4 ? 2 : 3 : 2,
                8 => w >= h ? 4 : 2,
                9 => 3,
                _ => 4
            };
            var rows = (int)Math.Ceiling(capacity / (double)columns);
            var cellWidth = w / columns;
            // Cell height is capped at 16:9 of the width plus 32. For example, a width of 300 caps
            // the height at 200.75.
            var cellHeight = Math.Min(h / rows, cellWidth * 9 / 16 + 32);
            for (var i = 0; i < capacity; i++) list.Add(new(i % columns * cellWidth, i / columns * cellHeight, cellWidth, cellHeight));
        }
        return list.ToArray();
    }
}
