using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Lanbelix.Core;

namespace WelsaTor.Views;

/// <summary>
/// Zeichnet Markdown als Avalonia-Steuerelemente: ein Kind des Panels je Block aus
/// <see cref="Markdown.Parse"/>, damit Blocknummern (Suche, Caret-Folgen) die Kinder treffen.
/// Code und Tabellen liegen als Border um einen ScrollViewer.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>Zeichnet <paramref name="markdown"/> in das Panel; gibt die Blöcke zurück, einer je Kind.</summary>
    public static List<MdBlock> Render(Panel panel, string markdown, Palette palette, double scale = 1)
    {
        // Clearing first keeps child i equal to block i, which search highlighting and caret
        // following depend on.
        panel.Children.Clear();
        var blocks = Markdown.Parse(markdown);
        foreach (var block in blocks)
            panel.Children.Add(Block(block, palette, scale));
        return blocks;
    }

    /// <summary>
    /// Indexed by heading level minus one. Levels outside 1..6 are clamped, so level 0 gets 28 and
    /// level 9 gets 14.
    /// </summary>
    private static readonly double[] HeadingSizes = [28, 22, 18, 16, 15, 14];

    private static Control Block(MdBlock b, Palette p, double s)
    {
        // All sizes scale from a 15-unit body. At scale 1.2, body text is 18 and a level-1 heading
        // is 33.6.
        double body = 15 * s;
        switch (b.Kind)
        {
            case "heading":
                var h = Text(b.Spans, p, p.Text, HeadingSizes[Math.Clamp(b.Level - 1, 0, 5)] * s, p.Display);
                h.FontWeight = FontWeight.Bold;
                // Levels 1 and 2 get more space above them (10 instead of 6, times the scale).
                h.Margin = new Thickness(0, b.Level <= 2 ? 10 * s : 6 * s, 0, 2 * s);
                return h;
            case "bullet" or "ordered" or "task":
                // Bullets alternate by nesting: even levels get a filled dot, odd levels a hollow
                // one. Ordered items show their number with a period, such as "3.".
                string marker = b.Kind switch { "ordered" => b.Number + ".", "task" => b.Checked ? "☑" : "☐", _ => b.Level % 2 == 0 ? "•" : "◦" };
                var line = Text(b.Spans, p, b.Checked ? p.TextMute : p.Text, body, p.Body);
                if (b.Checked) line.TextDecorations = TextDecorations.Strikethrough;
                var mark = new TextBlock { Text = marker, FontSize = body, Foreground = b.Kind == "task" ? p.Primary : p.TextDim, FontFamily = p.Body, Margin = new Thickness(0, 0, 8 * s, 0) };
                // The indent grows by 20 units per level, times the scale. At scale 1, level 2
                // indents by 40.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(b.Level * 20 * s, 0, 0, 0) };
                row.Children.Add(mark);
                Grid.SetColumn(line, 1);
                row.Children.Add(line);
                return row;
            case "quote":
                return new Border
                {
                    BorderBrush = p.Primary, BorderThickness = new Thickness(3 * s, 0, 0, 0), Padding = new Thickness(12 * s, 4 * s),
                    Child = Text(b.Spans, p, p.TextDim, body, p.Body),
                };
            case "code":
                return new Border
                {
                    Background = p.CodeBg, CornerRadius = new CornerRadius(8 * s), Padding = new Thickness(12 * s, 10 * s),
                    Child = new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                        Content = new SelectableTextBlock { Text = b.Text.TrimEnd('\n'), FontFamily = p.Mono, FontSize = 13 * s, Foreground = p.Text },
                    },
                };
            case "table":
                return new Border
                {
                    BorderBrush = p.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6 * s),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                        Content = Table(b, p, body),
                    },
                };
            case "rule":
                return new Border { Height = 1, Background = p.Border, Margin = new Thickness(0, 8 * s) };
            default:
                return Text(b.Spans, p, p.Text, body, p.Body);
        }
    }

    private static Grid Table(MdBlock b, Palette p, double size)
    {
        // The column count is the widest of the header and body rows, so a ragged row with extra
        // cells still gets columns. DefaultIfEmpty keeps Max from throwing on a table without body
        // rows.
        int columns = Math.Max(b.HeaderCells.Count, b.RowCells.Select(r => r.Count).DefaultIfEmpty(0).Max());
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", columns))) };
        // The header becomes row 0, so r == 0 marks header styling below.
        var rows = new List<List<List<MdSpan>>> { b.HeaderCells };
        rows.AddRange(b.RowCells);
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // A row with fewer cells than columns leaves its trailing grid cells empty.
            for (int c = 0; c < rows[r].Count; c++)
            {
                var text = Text(rows[r][c], p, p.Text, size, p.Body);
                if (r == 0) text.FontWeight = FontWeight.Bold;
                var cell = new Border
                {
                    Child = text, Padding = new Thickness(10, 6), BorderBrush = p.Border, BorderThickness = new Thickness(0, r == 0 ? 0 : 1, c == 0 ? 0 : 1, 0),
                    Background = r == 0 ? p.Surface2 : Brushes.Transparent,
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        return grid;
    }

    private static SelectableTextBlock Text(List<MdSpan> spans, Palette p, IBrush color, double size, FontFamily family)
    {
        // Line height is 1.5 times the font size, so 15 becomes 22.5.
        var t = new SelectableTextBlock { FontSize = size, Foreground = color, FontFamily = family, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5 };
        foreach (var span in spans)
        {
            var run = new Run(span.Text);
            if (span.Bold) run.FontWeight = FontWeight.Bold;
            if (span.Italic) run.FontStyle = FontStyle.Italic;
            // Inline code is drawn at 90% of the surrounding size, so 15 becomes 13.5.
            if (span.Code) { run.FontFamily = p.Mono; run.Background = p.CodeBg; run.FontSize = size * 0.9; }
            if (span.Strike) run.TextDecorations = TextDecorations.Strikethrough;
            // Links are only styled here; this method attaches no click handling.
            if (span.Link != null) { run.Foreground = p.Primary; run.TextDecorations = TextDecorations.Underline; }
            t.Inlines!.Add(run);
        }
        return t;
    }
}
