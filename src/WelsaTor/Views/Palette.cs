/*
 * An immutable set of brushes and font families that MarkdownRenderer draws with. The init-only
 * properties start from fixed light defaults (black text, grey tones, WhiteSmoke surfaces, default
 * fonts), so a caller such as BuildPalette replaces only what it sets.
 */
using Avalonia.Media;

namespace WelsaTor.Views;

/// Farben und Schriften, mit denen MarkdownRenderer zeichnet: Bildschirm oder Papier.
public sealed class Palette
{
    public IBrush Text { get; init; } = Brushes.Black;
    public IBrush TextDim { get; init; } = Brushes.DimGray;
    public IBrush TextMute { get; init; } = Brushes.Gray;
    public IBrush Primary { get; init; } = Brushes.Black;
    public IBrush Border { get; init; } = Brushes.LightGray;
    public IBrush Surface2 { get; init; } = Brushes.WhiteSmoke;
    public IBrush CodeBg { get; init; } = Brushes.WhiteSmoke;
    public FontFamily Display { get; init; } = FontFamily.Default;
    public FontFamily Body { get; init; } = FontFamily.Default;
    public FontFamily Mono { get; init; } = FontFamily.Default;
}
