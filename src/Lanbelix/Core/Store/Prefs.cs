/*
 * Holds local UI preferences and window geometry, read from and written to the one JSON file at
 * AppPaths.PrefsPath. Load builds an instance from that file, Save writes the whole instance back,
 * and both share one options object. Each property initializer is that key's default:
 * deserialization starts from a new instance and sets only the keys present in the file, so a file
 * lacking a key keeps the default for it. Load swallows JSON and I/O errors and Save swallows I/O
 * errors.
 */
namespace Lanbelix.Core.Store;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Local preferences plus editor/preview/window geometry, stored as one JSON file.
/// Missing keys mean "use the default"; a malformed file means "all defaults".</summary>
public sealed class Prefs
{
    /// <summary>
    /// These are inclusive bounds meant for Clamp; Load applies no clamping, so a stored
    /// editorFontSize of 40 comes back as 40.
    /// </summary>
    public const double EditorFontMin = 10, EditorFontMax = 24;
    public const double PreviewFontMin = 11, PreviewFontMax = 30;

    [JsonPropertyName("selectedNotebookID")] public string SelectedNotebookId { get; set; } = "";
    [JsonPropertyName("editorFontSize")] public double EditorFontSize { get; set; } = 14;
    /// <summary>Vorschau-Schriftgröße (px), unabhängig von der Editor-Größe.</summary>
    [JsonPropertyName("previewFontSize")] public double PreviewFontSize { get; set; } = 16;
    [JsonPropertyName("previewAppearance")] public string PreviewAppearance { get; set; } = "dark";
    [JsonPropertyName("previewFollowsCaret")] public bool PreviewFollowsCaret { get; set; } = true;
    /// <summary>TOC-Ansicht für den gerenderten Text — standardmäßig an.</summary>
    [JsonPropertyName("tocVisible")] public bool TocVisible { get; set; } = true;
    /// <summary>
    /// These have no initializer, so an absent key leaves 0.
    /// </summary>
    [JsonPropertyName("tocOffsetX")] public double TocOffsetX { get; set; }
    [JsonPropertyName("tocOffsetY")] public double TocOffsetY { get; set; }
    [JsonPropertyName("previewReadingFont")] public string PreviewReadingFont { get; set; } = "standard";
    [JsonPropertyName("editorMonoFont")] public string EditorMonoFont { get; set; } = "jetbrains";
    [JsonPropertyName("caretShape")] public string CaretShape { get; set; } = "line";
    [JsonPropertyName("caretColorMode")] public string CaretColorMode { get; set; } = "highContrast";
    [JsonPropertyName("confirmDeleteNote")] public bool ConfirmDeleteNote { get; set; } = true;
    [JsonPropertyName("confirmDeleteNotebook")] public bool ConfirmDeleteNotebook { get; set; } = true;
    [JsonPropertyName("showWeekend")] public bool ShowWeekend { get; set; } = true;
    [JsonPropertyName("booksExpanded")] public bool BooksExpanded { get; set; } = true;
    [JsonPropertyName("calsExpanded")] public bool CalsExpanded { get; set; } = true;
    [JsonPropertyName("tagsExpanded")] public bool TagsExpanded { get; set; } = true;
    [JsonPropertyName("terminalMode")] public bool TerminalMode { get; set; }
    [JsonPropertyName("helpNotebookHidden")] public bool HelpNotebookHidden { get; set; }
    /// <summary>
    /// Starting as empty collections means a file without these keys still yields a usable list and
    /// dictionary instead of null.
    /// </summary>
    [JsonPropertyName("readOnlyNotes")] public List<string> ReadOnlyNotes { get; set; } = [];
    /// <summary>
    /// No naming policy is set, so each Point2 value is written as an object with the keys X and Y.
    /// </summary>
    [JsonPropertyName("fabOffsets")] public Dictionary<string, Point2> FabOffsets { get; set; } = [];
    [JsonPropertyName("statusBarVisible")] public bool StatusBarVisible { get; set; } = true;
    /// <summary>
    /// These are nullable so a missing or null key means no saved value, which is distinct from a
    /// real 0; nulls are written as JSON null because Opts does not ignore them.
    /// </summary>
    [JsonPropertyName("windowX")] public double? WindowX { get; set; }
    [JsonPropertyName("windowY")] public double? WindowY { get; set; }
    [JsonPropertyName("windowWidth")] public double? WindowWidth { get; set; }
    [JsonPropertyName("windowHeight")] public double? WindowHeight { get; set; }
    /// True when the window was maximized on exit.
    [JsonPropertyName("windowMaximized")] public bool WindowMaximized { get; set; }

    [JsonPropertyName("navigatorOffsetX")] public double NavigatorOffsetX { get; set; }
    [JsonPropertyName("navigatorOffsetY")] public double NavigatorOffsetY { get; set; }
    [JsonPropertyName("browserListWidth")] public double? BrowserListWidth { get; set; }
    [JsonPropertyName("editorOnlyPinned")] public bool EditorOnlyPinned { get; set; }
    [JsonPropertyName("editorOnlyX")] public double? EditorOnlyX { get; set; }
    [JsonPropertyName("editorOnlyY")] public double? EditorOnlyY { get; set; }
    [JsonPropertyName("editorOnlyWidth")] public double? EditorOnlyWidth { get; set; }
    [JsonPropertyName("editorOnlyHeight")] public double? EditorOnlyHeight { get; set; }
    [JsonPropertyName("notesSort")] public string NotesSort { get; set; } = "Updated";
    [JsonPropertyName("notesSortAscending")] public bool NotesSortAscending { get; set; }
    [JsonPropertyName("notesGrouped")] public bool NotesGrouped { get; set; }
    [JsonPropertyName("navigatorVariant")] public string NavigatorVariant { get; set; } = "panel";
    [JsonPropertyName("browserPath")] public string BrowserPath { get; set; } = "";

    /// <summary>
    /// Only WriteIndented is set, so names come from the JsonPropertyName attributes and reading
    /// matches them case-sensitively: a key spelled EditorFontSize is ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static Prefs Load()
    {
        var path = AppPaths.PrefsPath;
        if (File.Exists(path))
        {
            try
            {
                // A file holding the JSON literal null deserializes to null, and the ?? turns that
                // into defaults.
                return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(path), Opts) ?? new();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException) { }
        }
        // This is reached when the file does not exist, or when reading or parsing it failed.
        return new();
    }

    public void Save()
    {
        // The whole file is rewritten. An IOException, including DirectoryNotFoundException for a
        // missing folder, is swallowed, and the changes are then simply not persisted.
        try { File.WriteAllText(AppPaths.PrefsPath, JsonSerializer.Serialize(this, Opts)); }
        catch (IOException) { }
    }

    public readonly record struct Point2(double X, double Y);

    /// <summary>
    /// Clamp applies Max and then Min: Clamp(30, 10, 24) gives Max(10, 30) = 30 and then Min(24,
    /// 30) = 24. If lo exceeds hi, the result is hi.
    /// </summary>
    public static double Clamp(double v, double lo, double hi) => Math.Min(hi, Math.Max(lo, v));
}
