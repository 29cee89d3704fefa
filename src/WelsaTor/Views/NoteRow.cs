using System.ComponentModel;
using Avalonia.Media;

namespace WelsaTor.Views;

/// Eine Zeile der Notizliste (gebunden von NotesView.BuildNoteRow).
public sealed class NoteRow : INotifyPropertyChanged
{
    /// <summary>
    /// Everything except IsSelected is set once at creation, so changed note content needs a new
    /// row object.
    /// </summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Date { get; init; } = "";
    public string Excerpt { get; init; } = "";
    public string Tags { get; init; } = "";
    public bool HasTags => Tags.Length > 0;
    public IBrush AccentBrush { get; init; } = Brushes.Transparent;
    public string GroupHeader { get; init; } = "";
    public bool HasGroupHeader => GroupHeader.Length > 0;
    public IBrush GroupBrush { get; init; } = Brushes.Transparent;
    public string Glyph { get; init; } = "";
    public bool HasGlyph => Glyph.Length > 0;
    public IBrush GlyphBrush { get; init; } = Brushes.Transparent;
    public string GlyphTip { get; init; } = "";

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Notifying only on a real change means SyncRowSelection causes no updates for rows
            // whose selection stayed the same.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
