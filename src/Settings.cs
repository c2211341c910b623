/*
 * The user's settings, kept as JSON in the app's data folder. Current is loaded once on first use;
 * a missing or unreadable file gives the defaults. Every change is written back by Save.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorlaRa.Editor;

namespace LorlaRa;

internal sealed class Settings
{
    static Settings? current;
    public static Settings Current => current ??= Load();

    /// <summary>Raised after SetLinesAtOnce, so open captions are laid out again.</summary>
    public static event Action? LinesAtOnceChanged;

    static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

    /// <summary>Transcript text size in points, 13 to 30.</summary>
    public double TextSize { get; set; } = 18;
    public bool ShowTimes { get; set; } = true;
    public bool ShowOffensive { get; set; }
    /// <summary>Seconds that saved captions are moved earlier, 0 to 4.</summary>
    public double LagSeconds { get; set; } = CaptionStyle.DefaultOffset;
    public bool LinesAtOnce { get; set; }
    public bool EditorAdvanced { get; set; }
    public CaptionStyle Style { get; set; } = new();
    public Position CaptionsPosition { get; set; } = Position.Bottom;
    public double? CaptionsHeight { get; set; }

    internal static Settings Load()
    {
        try
        {
            var s = JsonSerializer.Deserialize(File.ReadAllText(FilePath), SettingsJson.Default.Settings) ?? new();
            s.TextSize = Math.Clamp(s.TextSize, 13, 30);
            s.LagSeconds = Math.Clamp(s.LagSeconds, 0, 4);
            s.Style ??= new();
            return s;
        }
        catch (Exception) { return new(); }
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, SettingsJson.Default.Settings)); }
        catch (Exception) { }
    }

    public void SetLinesAtOnce(bool on)
    {
        LinesAtOnce = on;
        Save();
        LinesAtOnceChanged?.Invoke();
    }
}

/// <summary>Made at build time, so saving never looks at the style's drawing members.</summary>
[JsonSerializable(typeof(Settings))]
internal sealed partial class SettingsJson : JsonSerializerContext;
