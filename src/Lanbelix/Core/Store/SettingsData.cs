/*
 * Holds settings shared across the app's surfaces and stores them as one JSON string under the
 * meta key settings of a Database. Load reads and parses that string, and Save serializes the
 * whole object and replaces the string. Both use the same options, which leave out null properties
 * when writing.
 */
namespace Lanbelix.Core.Store;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Cross-surface settings, persisted as one JSON blob in <c>meta</c>['settings']
/// (camelCase keys; every key optional on read; null values are not written).</summary>
public sealed class SettingsData
{
    [JsonPropertyName("appearance")] public string Appearance { get; set; } = "system";
    [JsonPropertyName("accent")] public string Accent { get; set; } = "System";
    [JsonPropertyName("density")] public string Density { get; set; } = "Komfortabel";
    [JsonPropertyName("editorMode")] public string EditorMode { get; set; } = "split";
    /// <summary>
    /// Nullable properties keep "never set" apart from a stored value. A null is left out of the
    /// blob and reads back as null, while the non-null string defaults are always written.
    /// </summary>
    [JsonPropertyName("splitCompanion")] public string? SplitCompanion { get; set; }
    [JsonPropertyName("selectedNoteID")] public string SelectedNoteId { get; set; } = "";
    [JsonPropertyName("cheatSheetVisible")] public bool? CheatSheetVisible { get; set; }
    [JsonPropertyName("editorSplitFraction")] public double? EditorSplitFraction { get; set; }
    [JsonPropertyName("cheatSplitFraction")] public double? CheatSplitFraction { get; set; }
    [JsonPropertyName("showEditorStatus")] public bool? ShowEditorStatus { get; set; }
    [JsonPropertyName("navCollapsed")] public bool? NavCollapsed { get; set; }
    [JsonPropertyName("noteListCollapsed")] public bool? NoteListCollapsed { get; set; }
    [JsonPropertyName("sidebarWidth")] public double? SidebarWidth { get; set; }
    [JsonPropertyName("noteListWidth")] public double? NoteListWidth { get; set; }
    [JsonPropertyName("language")] public string Language { get; set; } = "system";
    [JsonPropertyName("profileFirstName")] public string? ProfileFirstName { get; set; }
    [JsonPropertyName("profileLastName")] public string? ProfileLastName { get; set; }
    [JsonPropertyName("bossStyle")] public string? BossStyle { get; set; }

    private static readonly JsonSerializerOptions Opts =
        new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static SettingsData Load(Database db)
    {
        var raw = db.Meta("settings");
        // A null or empty meta value yields all defaults. Keys missing from a stored blob keep
        // their initializer values.
        if (string.IsNullOrEmpty(raw))
            return new();
        try
        {
            // The JSON literal null deserializes to null, which also maps to defaults.
            return JsonSerializer.Deserialize<SettingsData>(raw, Opts) ?? new();
        }
        catch (JsonException)
        {
            return new(); // corrupt blob — fall back to defaults rather than failing to boot
        }
    }

    public void Save(Database db) =>
        db.SetMeta("settings", JsonSerializer.Serialize(this, Opts));
}
