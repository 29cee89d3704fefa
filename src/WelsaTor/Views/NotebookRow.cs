/*
 * Init-only values for one notebook list row; strings default to empty, the colour to gray.
 */
using Avalonia.Media;

namespace WelsaTor.Views;

/// Eine Zeile der Notizbuch-Liste.
public sealed class NotebookRow
{
    public int Count { get; init; }
    public bool IsSelected { get; init; }
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IBrush Color { get; init; } = Brushes.Gray;
}
