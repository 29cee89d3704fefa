/*
 * Two modal sheets for the Markdown toolbar. LinkSheet asks for an address and optional text and
 * returns a Markdown link; ListSheet lets the user pick a nesting depth from 1 to 4, with a live
 * preview, and returns that depth. Each sheet is built by a private constructor and shown through
 * its static Ask, which awaits ShowDialog and then reads Saved and the sheet's fields.
 * ListSheet.Markdown builds the sample list that the preview renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Lanbelix.Core;

namespace WelsaTor.Views.Sheets;

/// <summary>URL + optionale Beschreibung — Titel/Platzhalter => [Text](url).</summary>
public sealed class LinkSheet : Sheet
{
    private readonly TextBox _url;
    private readonly TextBox _desc;

    private LinkSheet() : base(Tr.L("Link einfügen", "Insert link"), 420)
    {
        _url = Ui.Field("https://…", "", password: false, multiline: false, height: 34);
        _desc = Ui.Field(Tr.L("Linktext", "Link text"), "", password: false, multiline: false, height: 34);
        Add(Ui.LabeledField(Tr.L("Adresse", "Address"), _url));
        Add(Ui.LabeledField(Tr.L("Beschreibung (optional)", "Description (optional)"), _desc));
        // The delegate returns true only when the trimmed address is not empty.
        Footer(Tr.L("Einfügen", "Insert"), delegate { return (_url.Text ?? "").Trim().Length > 0; },
            primaryDestructive: true);
    }

    /// <summary>Fragt dialogabhängig an; liefert die eingefügte Markdown-Zeile (null bei Abbruch).</summary>
    public static async Task<string?> Ask(Window owner)
    {
        var sheet = new LinkSheet();
        await sheet.ShowDialog(owner);
        if (!sheet.Saved) return null;
        string url = (sheet._url.Text ?? "").Trim();
        if (url.Length == 0) return null;
        if (!url.Contains("://") && !url.StartsWith("mailto:") && !url.StartsWith("tel:") && !url.StartsWith("#"))
            url = "https://" + url;
        string desc = (sheet._desc.Text ?? "").Trim();
        return $"[{(desc.Length == 0 ? url : desc)}]({url})";
    }
}

/// <summary>Listentiefe 1—4 wählen, mit Vorschau.</summary>
public sealed class ListSheet : Sheet
{
    private int _depth;
    private readonly StackPanel _preview = new() { Spacing = 6 };
    private readonly Palette _palette;

    private ListSheet(int depth, Palette palette) : base(Tr.L("Liste einfügen", "Insert list"), 420)
    {
        _depth = depth;
        _palette = palette;
        // The segment starts on the depth passed in; choosing another one stores it and redraws
        // the preview.
        Border tabs = Ui.Segmented(new (int, string)[] { (1, "1"), (2, "2"), (3, "3"), (4, "4") }, _depth,
            d =>
            {
                _depth = d;
                RenderPreview();
            });
        tabs.HorizontalAlignment = HorizontalAlignment.Left;
        Add(Ui.LabeledField(Tr.L("Tiefe", "Depth"), tabs));
        Border previewBox = new()
        {
            Child = _preview,
            Padding = new Thickness(10),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("B.Surface2"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("B.Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        Add(Ui.LabeledField(Tr.L("Vorschau", "Preview"), previewBox));
        Footer(Tr.L("Einfügen", "Insert"), delegate { return true; }, primaryDestructive: true);
        RenderPreview();
    }

    /// <summary>
    /// The preview renders at 13/15 of the base size, and the returned block list is not used.
    /// </summary>
    private void RenderPreview() =>
        MarkdownRenderer.Render(_preview, Markdown(_depth), _palette, 13 / 15.0);

    /// <summary>Das eingefügte Listen-Markdown (testbar, ohne UI).</summary>
    public static string Markdown(int depth)
    {
        string[] words = { Tr.L("Punkt", "Item"), Tr.L("Unterpunkt", "Sub-item"), Tr.L("Detail", "Detail"), Tr.L("Ebene 4", "Level 4") };
        var lines = new List<string> { "- " + words[0] };
        // Depth 3 gives "- Item", "  - Sub-item", "    - Detail", then a closing "- Item". A depth
        // of 1 or less gives only the two top-level lines, and depths above 4 reuse the fourth
        // word.
        for (int level = 1; level < Math.Max(1, depth); level++)
            lines.Add(new string(' ', level * 2) + "- " + words[Math.Min(level, words.Length - 1)]);
        lines.Add("- " + words[0]);
        return string.Join("\n", lines);
    }

    public static async Task<int> Ask(Window owner, int depth, Palette palette)
    {
        var sheet = new ListSheet(depth, palette);
        await sheet.ShowDialog(owner);
        // 0 means the sheet was cancelled; a saved sheet always returns its chosen depth of 1 to
        // 4.
        return sheet.Saved ? sheet._depth : 0;
    }
}
