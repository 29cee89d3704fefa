using Avalonia.Controls;
using Avalonia.LogicalTree;
using Lanbelix.Core;

namespace WelsaTor.Views;

/// <summary>
/// Übersetzt die festen Texte einer XAML-Ansicht: ein Text der Form „Deutsch|English“ (TextBlock,
/// Inhalt, Wasserzeichen, Tooltip) wird durch <see cref="Tr.L"/> ersetzt.
/// </summary>
public static class StaticLocalization
{
    private static string? Pick(object? value) =>
        value is string s && s.Split('|') is [var de, var en] ? Tr.L(de, en) : null;

    public static void Apply(Control root)
    {
        foreach (var c in root.GetSelfAndLogicalDescendants().OfType<Control>())
        {
            if (c is TextBlock tb && Pick(tb.Text) is { } text) tb.Text = text;
            if (c is ContentControl cc && Pick(cc.Content) is { } content) cc.Content = content;
            if (c is TextBox box && Pick(box.Watermark) is { } mark) box.Watermark = mark;
            if (Pick(ToolTip.GetTip(c)) is { } tip) ToolTip.SetTip(c, tip);
        }
    }
}
