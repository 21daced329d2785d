/*
 * Holds the live board's saved view and reads and writes it as indented JSON. LivePreferences
 * carries the settings with their defaults, RecorderPreference entries keyed by device id, and
 * named LiveCustomPage lists. LivePreferenceStore loads them and returns defaults when no file
 * exists. Parse rejects JSON whose collections are null or whose language, view mode or page size
 * are out of range. Saving writes a temporary file first and then replaces the real one.
 */
using System.IO;
using System.Text.Json;

namespace EvteVik.Desktop.ViewModels.Protocol;

/// <summary>The live board's saved view: layout, language, paging, order, pins, custom pages and
/// per-recorder choices. Channels are selected unless switched off.</summary>
public sealed class LivePreferences
{
    public string Layout { get; set; } = "4";
    public string Language { get; set; } = "pl";
    public string ViewMode { get; set; } = "Recorder";
    public Guid? RecorderId { get; set; }
    public int PageSize { get; set; } = 4;
    public bool RotationEnabled { get; set; }
    public int RotationSeconds { get; set; } = 30;
    public bool BalancedPages { get; set; }
    public bool RandomRotation { get; set; }
    public List<string> Order { get; set; } = [];
    public HashSet<string> Pinned { get; set; } = [];
    public List<LiveCustomPage> CustomPages { get; set; } = [];
    public Dictionary<Guid, RecorderPreference> Recorders { get; set; } = [];

    /// <summary>
    /// A channel counts as selected when its recorder has no entry, the recorder has no entry for
    /// that channel, or the stored value is true; only an explicit false deselects it.
    /// </summary>
    public bool IsSelected(Guid deviceId, int channel) =>
        !Recorders.TryGetValue(deviceId, out var recorder) || !recorder.Channels.TryGetValue(channel, out var selected) || selected;

    /// <summary>
    /// The device id is written as 32 hex digits without hyphens, then a colon and the channel
    /// number, so channel 3 ends in ":3".
    /// </summary>
    public static string ChannelKey(Guid deviceId, int channel) => $"{deviceId:N}:{channel}";
}

public sealed class RecorderPreference
{
    public bool Visible { get; set; } = true;
    public bool Expanded { get; set; } = true;
    public Dictionary<int, bool> Channels { get; set; } = [];
    public string? MainCameraKey { get; set; }
}

public sealed class LiveCustomPage
{
    public string Name { get; set; } = "";
    public List<string> Cameras { get; set; } = [];
    public string Layout { get; set; } = "16";
    public string? MainCameraKey { get; set; }
}

/// <summary>Keeps the preferences as JSON in the user's local application data.</summary>
public sealed class LivePreferenceStore(string? path = null)
{
    /// <summary>
    /// Without an explicit path, the file is live-view.json under IxveLia\CCTV in the local
    /// application data folder.
    /// </summary>
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxveLia", "CCTV", "live-view.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Defaults when nothing was saved yet; a damaged file throws.</summary>
    public LivePreferences Load() => File.Exists(_path) ? Parse(File.ReadAllText(_path)) : new LivePreferences();

    /// <summary>
    /// Writing to a .tmp file and then moving it over the target keeps a failed write from damaging
    /// the existing file.
    /// </summary>
    public void Save(LivePreferences preferences)
    {
        // Creates the folder on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(preferences, Json));
        File.Move(temporary, _path, true);
    }

    /// <summary>Throws on anything that is not a complete, valid view.</summary>
    public static LivePreferences Parse(string json)
    {
        // A JSON literal null deserialises to null and is rejected here.
        var preferences = JsonSerializer.Deserialize<LivePreferences>(json, Json) ?? throw new InvalidDataException("Pusty plik widoku.");
        // Explicit nulls in the JSON replace the initialisers' empty collections, so each
        // collection is checked. Language must be pl or en, ViewMode must be Recorder or Custom,
        // and PageSize must be at least 1.
        if (preferences.Layout is null || preferences.Order is null || preferences.Pinned is null || preferences.CustomPages is null || preferences.Recorders is null ||
            preferences.Language is not ("pl" or "en") || preferences.ViewMode is not ("Recorder" or "Custom") || preferences.PageSize < 1 ||
            preferences.CustomPages.Any(p => p is null || p.Cameras is null) || preferences.Recorders.Values.Any(r => r is null || r.Channels is null))
            throw new InvalidDataException("Plik nie zawiera poprawnych ustawień widoku.");
        return preferences;
    }
}
