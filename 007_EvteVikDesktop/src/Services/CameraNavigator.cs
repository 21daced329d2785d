/*
 * Tracks one selected camera in a deduplicated key list and moves it one place per 120-unit
 * mouse-wheel notch, carrying any partial delta over to the next call.
 */
namespace EvteVik.Desktop.Services;

public sealed class CameraNavigator
{
    private readonly string[] _keys;
    private int _index, _wheel;
    public CameraNavigator(IEnumerable<string> keys, string selected)
    {
        _keys = keys.Distinct().ToArray();
        _index = Array.IndexOf(_keys, selected);
        if (_index < 0) throw new ArgumentException("Selected camera must belong to the navigation context.");
    }
    public string Current => _keys[_index];
    public string Position => $"{_index + 1}/{_keys.Length}";
    public string? Wheel(int delta)
    {
        _wheel += delta;
        var steps = _wheel / 120;
        _wheel %= 120;
        if (steps == 0 || _keys.Length < 2) return null;
        // A positive delta moves backwards, with wraparound. For example, with 3 keys at index 0,
        // one step gives ((0-1)%3+3)%3 = 2.
        _index = ((_index - steps) % _keys.Length + _keys.Length) % _keys.Length;
        return Current;
    }
}
