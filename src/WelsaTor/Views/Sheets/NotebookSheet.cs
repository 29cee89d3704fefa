/*
 * Two modal sheets: one edits a notebook's name, colour and picture, and the other confirms
 * deleting a notebook and asks what happens to its notes. Each sheet builds its whole layout in a
 * private constructor and is opened through its static Ask method. Ask awaits the dialog and
 * returns the sheet only when Saved is set, so callers read the result properties from the
 * returned object. In the editor, the chosen colour lives in _color, and Select pushes it to the
 * hex box, the colour picker and the swatch row. The picture file is read and encoded off the UI
 * thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using Lanbelix.Core.Theme;

namespace WelsaTor.Views.Sheets;

/// <summary>Anlegen oder Bearbeiten eines Notizbuchs. Gibt <see cref="ResultName"/>
/// und <see cref="ResultColor"/> zurück.</summary>
public sealed class NotebookSheet : Sheet
{
    /// <summary>Die gängigen Farben. Im Editor steht der Wert zudem frei zur
    /// Wahl.</summary>
    private static readonly string[] Presets = ["ff2d78", "22e6ff", "7a1ce0", "6a7098", "34c759", "ff9f0a"];

    private readonly AppState _state;
    private readonly TextBox _name;
    private readonly TextBox _hex;
    private readonly ColorPicker _picker;
    private readonly StackPanel _swatches = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 7,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Border _avatarHost;
    private readonly TextBlock _avatarHint;
    private readonly Button _clearAvatar;
    private string _color;
    private string _avatar;
    /// <summary>
    /// Set only while Select writes the picker's colour. The picker's ColorChanged handler checks
    /// it and returns early, so that write does not call Select again.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// A blank or whitespace-only name falls back to the default notebook label instead of
    /// returning an empty string.
    /// </summary>
    public string ResultName => !string.IsNullOrWhiteSpace(_name.Text) ? _name.Text!.Trim() : Tr.L("Notizbuch", "Notebook");
    public string ResultColor => _color;

    public string ResultAvatar => _avatar;

    private NotebookSheet(AppState state, string title, string name, string color, string avatar) : base(title, 510)
    {
        _state = state;
        // Normalises the incoming colour, for example "#FF2D78" becomes "ff2d78". Only the length
        // is checked here: any value that is not six characters falls back to the first preset.
        _color = color.TrimStart('#').ToLowerInvariant();
        if (_color.Length != 6)
        {
            _color = Presets[0];
        }

        _avatar = avatar;
        _name = Ui.Field(Tr.L("Notizbuch", "Notebook"), name);
        Add(Ui.LabeledField(Tr.L("Name", "Name"), _name));

        _avatarHint = new TextBlock
        {
            Text = AvatarHint,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim"),
        };
        _avatarHost = new Border { Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center };
        // Clearing sets the avatar to an empty string rather than null, which RefreshAvatar relies
        // on when it reads _avatar.Length.
        _clearAvatar = Ui.GhostButton(Tr.L("Entfernen", "Remove"), () => { _avatar = ""; RefreshAvatar(); });
        var avatarRow = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto,Auto"), ColumnSpacing = 10 };
        avatarRow.Children.Add(_avatarHost);
        Grid.SetColumn(_avatarHint, 1);
        avatarRow.Children.Add(_avatarHint);
        // The returned task is discarded. PickAvatar reports a failed read in the hint text itself
        // instead of through the task.
        var choose = Ui.GhostButton(Tr.L("Wählen …", "Choose …"), () => { _ = PickAvatar(); });
        Grid.SetColumn(choose, 2);
        avatarRow.Children.Add(choose);
        Grid.SetColumn(_clearAvatar, 3);
        avatarRow.Children.Add(_clearAvatar);
        Add(Ui.LabeledField(Tr.L("Bild", "Picture"), avatarRow));

        _picker = new ColorPicker { IsAlphaEnabled = false, IsAlphaVisible = false, Margin = new Thickness(10, 0, 0, 0) };
        _picker.ColorChanged += (_, e) =>
        {
            if (_syncing)
            {
                return;
            }

            // Formats each channel as two lowercase hex digits, so R=255, G=45, B=120 gives
            // "ff2d78", the same form that Select and the presets use.
            Select($"{e.NewColor.R:x2}{e.NewColor.G:x2}{e.NewColor.B:x2}");
        };

        _hex = Ui.Field("ff2d78", value: _color);
        _hex.Width = 96;
        _hex.Margin = new Thickness(8, 0, 0, 0);
        _hex[!TextBox.FontFamilyProperty] = new DynamicResourceExtension("F.Mono");
        _hex.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // The typed value is applied only when Enter is pressed and it is exactly six hex
            // digits after trimming spaces and a leading '#'. "#22E6FF" passes and is lowercased
            // by Select. Invalid text leaves the colour unchanged.
            var v = (_hex.Text ?? "").Trim().TrimStart('#');
            if (v.Length == 6 && v.All(Uri.IsHexDigit))
            {
                Select(v);
            }

            // Enter is marked handled even when the input is rejected, so the key goes no further
            // than this box.
            e.Handled = true;
        };

        var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto") };
        row.Children.Add(_swatches);
        Grid.SetColumn(_picker, 1);
        row.Children.Add(_picker);
        Grid.SetColumn(_hex, 2);
        row.Children.Add(_hex);
        Add(Ui.LabeledField(Tr.L("Farbe", "Colour"), row));

        Footer(Tr.L("Speichern", "Save"), () =>
        {
            // Re-reads the hex box so that a valid value typed without pressing Enter still counts
            // when saving. Otherwise _color keeps the last selected colour. The callback returns
            // true in every case.
            var v = (_hex.Text ?? "").Trim().TrimStart('#');
            if (v.Length == 6 && v.All(Uri.IsHexDigit))
            {
                _color = v.ToLowerInvariant();
            }

            return true;
        });

        // The initial Select fills the hex box, the picker and the swatches. RefreshAvatar then
        // builds the first preview.
        Select(_color);
        RefreshAvatar();
    }

    private void Select(string hex)
    {
        // Only the length is checked. The callers pass either a preset, picker output or text that
        // is already validated as hex.
        hex = hex.TrimStart('#').ToLowerInvariant();
        if (hex.Length != 6)
        {
            return;
        }

        _color = hex;
        // The guard is reset in finally so that an exception thrown while setting the picker
        // cannot leave picker events suppressed.
        _syncing = true;
        try
        {
            _hex.Text = hex;
            _picker.Color = AppTheme.Hex(hex);
        }
        finally
        {
            _syncing = false;
        }

        // The swatches are rebuilt after every selection, so the highlight always follows the
        // current _color.
        BuildSwatches();
    }

    private void BuildSwatches()
    {
        // Every Select discards the previous borders and their click handlers and recreates one
        // circle per preset.
        _swatches.Children.Clear();
        foreach (var p in Presets)
        {
            // Each click handler captures its own preset value and selects it when clicked.
            var hex = p;
            var s = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(AppTheme.Hex(hex)),
                BorderThickness = new Thickness(2),
            };
            // Only the preset equal to the current colour gets a visible ring. The others keep the
            // same 2 px border in transparent, so every circle stays the same size.
            if (hex == _color)
            {
                s[!Border.BorderBrushProperty] = new DynamicResourceExtension("B.Text");
            }
            else
            {
                s.BorderBrush = Brushes.Transparent;
            }

            Ui.OnClick(s, () => Select(hex));
            _swatches.Children.Add(s);
        }
    }

    private static string AvatarHint => Tr.L("Logo, Wappen oder Foto — wird auf 128 px verkleinert.", "Logo, crest or photo — scaled down to 128 px.");

    private void RefreshAvatar()
    {
        // A throwaway notebook carries the current colour and picture, so the preview view can
        // render it like a real notebook.
        var nb = new Notebook { Id = "nb-editor-preview", ColorHex = _color, Avatar = _avatar };
        _avatarHost.Child = NotebookAvatarView.Build(_state, nb, 44);
        // The remove button is shown only while there is a picture to remove. A new picture, or
        // none, replaces an earlier read error in the hint.
        _clearAvatar.IsVisible = _avatar.Length > 0;
        _avatarHint.Text = AvatarHint;
    }

    /// <summary>Öffnet die Bildauswahl und verkleinert die Datei *abseits des
    /// UI-Threads* — ein ungeprüftes Foto sind ein paar MB, und die Sheet darf
    /// dabei nicht einfrieren.</summary>
    private async Task PickAvatar()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Tr.L("Bild wählen", "Choose a picture"),
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });
        // Cancelling the picker, or choosing a file that has no local path, ends the method
        // without changing anything.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is null)
        {
            return;
        }

        // The file read and encoding run on a worker thread. I/O and access errors become null.
        // ConfigureAwait(true) resumes on the captured context, which here is the UI thread,
        // before the code below touches controls.
        var encoded = await Task.Run(() =>
        {
            try
            {
                return NotebookAvatar.Encode(File.ReadAllBytes(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }).ConfigureAwait(true);
        // A null result, whether from a read error or from the encoder, leaves the current picture
        // in place and shows the error in the hint. The next RefreshAvatar restores the normal
        // hint.
        if (encoded is null)
        {
            _avatarHint.Text = Tr.L("Diese Datei konnte nicht als Bild gelesen oder klein genug gerechnet werden.",
                "This file could not be read as an image, or reduced enough.");
            return;
        }

        _avatar = encoded;
        RefreshAvatar();
    }

    public static async Task<NotebookSheet?> Ask(Window owner, AppState state, string title, string name, string color, string avatar)
    {
        var sheet = new NotebookSheet(state, title, name, color, avatar);
        await sheet.ShowDialog(owner);
        // A sheet that was closed without saving yields null.
        return sheet.Saved ? sheet : null;
    }
}

/// <summary>Löschen eines Notizbuchs — gefragt wird, was mit seinen Notizen
/// passiert.</summary>
public sealed class NotebookDeleteSheet : Sheet
{
    private readonly RadioButton _move;
    private readonly ComboBox _target;
    /// <summary>
    /// The IDs are in the same order as the names in the combo box, so the combo's SelectedIndex
    /// can index this list directly.
    /// </summary>
    private readonly List<string> _targetIds;

    /// <summary>
    /// The null-conditional negation yields null when IsChecked is null, and ?? turns that into
    /// true. So deleting is the answer unless the move option is actually checked.
    /// </summary>
    public bool DeleteNotes => !_move.IsChecked ?? true;
    /// <summary>
    /// Empty when the notes are to be deleted or nothing is selected. Otherwise the ID at the
    /// combo's index.
    /// </summary>
    public string TargetId => !DeleteNotes && _target.SelectedIndex >= 0 ? _targetIds[_target.SelectedIndex] : "";

    private NotebookDeleteSheet(string name, int noteCount, List<(string Id, string Name)> targets) : base(Tr.L("Notizbuch löschen", "Delete notebook"), 530)
    {
        _targetIds = targets.Select(t => t.Id).ToList();
        var lead = new TextBlock();
        // The wording switches to the singular only for exactly one note. Both 0 and 5 use the
        // plural form.
        lead.Text = Tr.L($"„{name}“ löschen? {noteCount} {(noteCount == 1 ? "Notiz ist" : "Notizen sind")} betroffen.", $"Delete “{name}”? {noteCount} {(noteCount == 1 ? "note is" : "notes are")} affected.");
        lead.FontSize = 15;
        lead.TextWrapping = TextWrapping.Wrap;
        lead[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim");
        Add(lead);

        // A fresh group name per sheet keeps these two radio buttons from grouping with radio
        // buttons from any other sheet instance.
        var group = "nbdel-" + Guid.NewGuid().ToString("N");
        var combo = new ComboBox { MinWidth = 160, ItemsSource = targets.Select(t => t.Name).ToList(), SelectedIndex = targets.Count > 0 ? 0 : -1 };
        combo.VerticalAlignment = VerticalAlignment.Center;
        _target = combo;

        // Die erste Option trägt ein Auswahlfeld: das Ziel steht so
        // unmissverständlich neben der Wahl, die es betrifft.
        var moveRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        moveRow.Children.Add(new TextBlock { Text = Tr.L("Notizen verschieben nach", "Move notes to"), VerticalAlignment = VerticalAlignment.Center });
        moveRow.Children.Add(_target);

        _move = new RadioButton { GroupName = group, Content = moveRow };
        var delete = new RadioButton { GroupName = group, Content = Tr.L("Notizen endgültig löschen", "Delete the notes for good") };

        // Die Verschieben-Option ist gesperrt, wenn kein weiteres Notizbuch da ist —
        // oder wenn das Notizbuch ohnehin keine Notiz hatte.
        var canMove = targets.Count > 0 && noteCount > 0;
        _move.IsEnabled = canMove;
        _move.IsChecked = canMove;
        delete.IsChecked = !canMove;

        Add(_move);
        Add(delete);

        // The footer accepts unconditionally. The caller reads DeleteNotes and TargetId from the
        // returned sheet.
        Footer(Tr.L("Löschen", "Delete"), () => true);
    }

    public static async Task<NotebookDeleteSheet?> Ask(Window owner, string name, int noteCount, List<(string Id, string Name)> targets)
    {
        var sheet = new NotebookDeleteSheet(name, noteCount, targets);
        await sheet.ShowDialog(owner);
        return sheet.Saved ? sheet : null;
    }
}
