/*
 * Pages through cameras so that pinned ones (up to the page size) appear on every page and the
 * rest fill the remaining slots.
 */
namespace EvteVik.Desktop.Services;

public sealed record LivePagePlan<T>(int Index, int Count, IReadOnlyList<T> Cameras)
{
    public static LivePagePlan<T> Create(IReadOnlyList<T> all, int size, int page, Func<T, bool> pinned)
    {
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        var priority = all.Where(pinned).Take(size).ToArray();
        var rest = all.Where(c => !pinned(c)).ToArray();
        var free = size - priority.Length;
        // If the pins fill the page, there is a single page. For example, 10 unpinned cameras with
        // 3 free slots give 4 pages.
        var count = free == 0 ? 1 : Math.Max(1, (int)Math.Ceiling(rest.Length / (double)free));
        page = Math.Clamp(page, 0, count - 1);
        return new(page, count, priority.Concat(rest.Skip(page * free).Take(free)).ToArray());
    }
}
