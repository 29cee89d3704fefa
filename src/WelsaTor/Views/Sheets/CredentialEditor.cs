/*
 * A dialog sheet for creating or editing a single credential entry. The constructor fills text
 * boxes from the entry and builds several sections whose content is replaced wholesale whenever it
 * changes: the website rows, the strength display, the folder picker, the expiry choice and the
 * optional password generator panel. Edits stay in the controls and in private state (the URL
 * list, the expiry days, the generator options) until Save copies all of it onto the entry object
 * and passes it to AppState.SaveCredential. Delete asks for confirmation, removes the entry
 * through AppState, sets DeleteRequested and closes the sheet.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using WelsaTor.Views;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;

namespace WelsaTor.Views.Sheets;

/// <summary>Anlegen und Bearbeiten eines Eintrags.</summary>
public sealed partial class CredentialEditor : Sheet
{
    private readonly AppState _state;
    /// <summary>
    /// The entry object handed in by the caller; Save writes the edited values straight onto it.
    /// </summary>
    private readonly Credential _draft;
    private readonly bool _isNew;

    private readonly TextBox _title;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly TextBox _notes;
    private readonly TextBox _folder;

    /// <summary>
    /// Website texts, kept in step with the row text boxes by index; it always holds at least one
    /// element so a blank row is shown.
    /// </summary>
    private readonly List<string> _urlRows;
    private readonly StackPanel _urlHost;

    private readonly Button _folderPick;
    private readonly Border _strengthHost;
    private readonly Border _strengthBar;
    private readonly Border _generatorHost;
    private readonly Border _expiryHost;

    private bool _revealed;
    private bool _showGenerator;
    /// <summary>
    /// 0 means never; only 0, 90, 180 and 365 can be picked, but another stored value is kept as is
    /// unless the user picks a different step.
    /// </summary>
    private int _expiryDays;

    /// <summary>
    /// Generator settings live for the lifetime of the editor, so they survive panel rebuilds and
    /// switches between the two modes.
    /// </summary>
    private readonly PasswordGenerator.Options _genOptions;
    private readonly PasswordGenerator.PassphraseOptions _genPhrase;
    private GenMode _genMode;

    private CredentialEditor(AppState state, Credential entry, bool isNew)
        : base(isNew ? Tr.L("Neuer Eintrag", "New entry") : entry.Title, 520, 660)
    {
        _state = state;
        _draft = entry;
        _isNew = isNew;
        _title = Ui.Field(Tr.L("Titel", "Title"), entry.Title);
        _username = Ui.Field(Tr.L("Benutzername oder E-Mail", "Username or email"), entry.Username);
        _password = Ui.Field("", entry.Password, password: true);
        _notes = Ui.Field(Tr.L("Notizen", "Notes"), entry.Notes, multiline: true);
        _notes.MinHeight = 70;
        _folder = Ui.Field(Tr.L("Ordner", "Folder"), entry.Folder);
        // A copy, so removing or adding rows does not touch entry.Urls before Save; an entry with
        // no URLs still gets one empty row to type into.
        _urlRows = entry.Urls.Count > 0 ? new List<string>(entry.Urls) : [""];
        _urlHost = Ui.Stack(6);
        _folderPick = new Button { Padding = new Thickness(10, 6), Background = Brushes.Transparent };
        // The menu is built fresh on each click, so its check mark follows the folder text as it
        // is at that moment.
        _folderPick.Click += (_, _) => ThemedMenu.Flyout(state.Theme, FolderPickMenu()).ShowAt(_folderPick);
        _strengthHost = new Border { VerticalAlignment = VerticalAlignment.Center };
        _strengthBar = new Border();
        _generatorHost = new Border { IsVisible = false };
        _expiryHost = new Border();
        _expiryDays = entry.ExpiryDays;
        _genOptions = new PasswordGenerator.Options();
        _genPhrase = new PasswordGenerator.PassphraseOptions();
        // Handlers are attached after the fields already hold the entry's text, which is why the
        // initial strength and folder button are computed by the explicit calls below.
        _password.TextChanged += (_, _) => RefreshStrength();
        _folder.TextChanged += (_, _) => RefreshFolderPick();

        // Hosts must have their content before they are added to the sheet.
        RebuildUrlRows();
        RefreshStrength();
        RefreshFolderPick();
        RebuildExpiry();
        Add(Ui.LabeledField(Tr.L("Titel", "Title"), _title));
        Add(Ui.LabeledField(Tr.L("Websites", "Websites"), _urlHost));
        Add(Ui.LabeledField(Tr.L("Benutzername", "Username"), _username));
        Add(PasswordSection());
        Add(_generatorHost);
        Add(Ui.LabeledField(Tr.L("Ordner", "Folder"), Ui.Row("*,Auto", _folder, _folderPick)));
        Add(Ui.LabeledField(Tr.L("Passwort ändern nach", "Change password after"), _expiryHost));
        Add(Ui.LabeledField(Tr.L("Notizen", "Notes"), _notes));
        // Change and expiry dates only make sense for an entry that already exists.
        if (!isNew) Add(MetaLine());
        // Save returns whether the sheet may close; the delete action is only offered for existing
        // entries and runs without being awaited.
        Footer(Tr.L("Sichern", "Save"), Save, isNew ? null : () => _ = ConfirmDelete());
    }

    public static async Task Open(Window owner, AppState state, Credential entry, bool isNew)
    {
        var sheet = new CredentialEditor(state, entry, isNew);
        // Completes only once the sheet has been closed.
        await sheet.ShowDialog(owner);
    }

    /// <summary>Vorschau: den Inhalt des Sheets ohne Kopf und Fuß.</summary>
    internal static Control Preview(AppState state, Credential entry, bool showGenerator)
    {
        // Builds a complete editor and then detaches its content so the controls can be placed in
        // another parent; an Avalonia control can have only one parent at a time.
        var editor = new CredentialEditor(state, entry, isNew: false);
        if (showGenerator)
        {
            // The flag must be set first, because RebuildGenerator returns at once while it is
            // false.
            editor._showGenerator = true;
            editor._generatorHost.IsVisible = true;
            editor.RebuildGenerator();
        }
        var content = editor.Content as Control ?? new Border();
        editor.Content = null;
        return content;
    }

    private void RebuildUrlRows()
    {
        // Every row is recreated on each change, so row indices always match the positions in
        // _urlRows.
        _urlHost.Children.Clear();
        for (var index = 0; index < _urlRows.Count; index++)
        {
            // A per-iteration copy; a C# for-loop variable is shared, so capturing index itself
            // would give every handler its final value.
            var i = index;
            var box = Ui.Field("example.com", _urlRows[i], false, false, 34);
            box.Padding = new Thickness(10, 7, 30, 7);      // Platz rechts fürs Entfernen-Zeichen im Feld
            box.PropertyChanged += (_, e) =>
            {
                // The bounds check stops a box that is no longer current from writing to an index
                // that has gone away.
                if (e.Property == TextBox.TextProperty && i < _urlRows.Count)
                    _urlRows[i] = box.Text ?? "";
            };

            // Entfernen im Feld selbst, rechts.
            var remove = new Border
            {
                Child = Ui.Icon("minus", 12, "B.TextMute"),
                Width = 26, Height = 26,
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Opacity = _urlRows.Count > 1 ? 1 : 0,
                IsHitTestVisible = _urlRows.Count > 1,
            };
            // The remove mark is invisible and ignores clicks while only one row exists (see the
            // Opacity and IsHitTestVisible settings above).
            ToolTip.SetTip(remove, Tr.L("Diese Website entfernen", "Remove this website"));
            remove.PointerPressed += (s, e) =>
            {
                if (!Ui.IsLeftPress(s, e)) return;
                // Example: rows [a, b, c], removing at 1 leaves [a, c]; the rebuild gives c the
                // index 1. Removing the last row puts back one blank row.
                if (i < _urlRows.Count) _urlRows.RemoveAt(i);
                if (_urlRows.Count == 0) _urlRows.Add("");
                RebuildUrlRows();
            };

            var wrap = new Panel { Children = { box, remove } };
            _urlHost.Children.Add(wrap);
        }

        // A transparent background makes the whole panel clickable and not just the icon and text.
        var add = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Background = Brushes.Transparent };
        add.Children.Add(Ui.IconBrush("plus", 11, new SolidColorBrush(_state.Theme.Primary)));
        var addLabel = Ui.Label(Tr.L("Website hinzufügen", "Add website"), 13);
        addLabel.Foreground = new SolidColorBrush(_state.Theme.Primary);
        add.Children.Add(addLabel);
        add.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            _urlRows.Add("");
            RebuildUrlRows();
        };
        _urlHost.Children.Add(add);
    }

    private Control PasswordSection()
    {
        var head = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto") };
        head.Children.Add(Ui.SectionLabel(Tr.L("Passwort", "Password")));
        Grid.SetColumn(_strengthHost, 1);
        head.Children.Add(_strengthHost);

        // Password box in the star column, followed by the reveal, copy and generator buttons in
        // that order.
        var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto,Auto"), ColumnSpacing = 6 };
        row.Children.Add(_password);

        // Declared before it is assigned so the click action can update its own icon and tooltip;
        // clicks cannot arrive before the assignment.
        Border? reveal = null;
        reveal = SmallButton("eye", Tr.L("Anzeigen", "Show"), () =>
        {
            _revealed = !_revealed;
            _password.RevealPassword = _revealed;
            reveal!.Child = Ui.Icon(_revealed ? "eye.slash" : "eye", 13, "B.TextDim");
            ToolTip.SetTip(reveal, _revealed ? Tr.L("Verbergen", "Hide") : Tr.L("Anzeigen", "Show"));
            // Moving focus back to the box can move the caret, so its position is saved and put
            // back.
            var caret = _password.CaretIndex;
            _password.Focus();
            _password.CaretIndex = caret;
        });
        Grid.SetColumn(reveal, 1);
        row.Children.Add(reveal);

        var copy = SmallButton("doc.on.doc", Tr.L("Kopieren", "Copy"), () => _ = CopyPassword());
        Grid.SetColumn(copy, 2);
        row.Children.Add(copy);

        Border? wand = null;
        wand = SmallButton("wand.and.stars", Tr.L("Passwort erzeugen", "Generate password"), () =>
        {
            _showGenerator = !_showGenerator;
            _generatorHost.IsVisible = _showGenerator;
            // The background binding is swapped to show whether the generator panel is open.
            wand![!Border.BackgroundProperty] = new DynamicResourceExtension(_showGenerator ? "B.Surface3" : "B.Surface");
            // Rebuilding on open makes the panel show the current options and entropy.
            if (_showGenerator) RebuildGenerator();
        });
        Grid.SetColumn(wand, 3);
        row.Children.Add(wand);

        return Ui.Stack(6, children: new Control[] { head, row, _strengthBar });
    }

    /// <summary>Kleiner Knopf mit Symbol und Tooltip.</summary>
    private Border SmallButton(string symbol, string tip, Action run)
    {
        // A Border rather than a Button, so the action is raised from PointerPressed and only for
        // a left press.
        var button = new Border
        {
            Child = Ui.Icon(symbol, 13, "B.TextDim"),
            Width = 32, Height = 34,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        button[!Border.BackgroundProperty] = new DynamicResourceExtension("B.Surface");
        button[!Border.BorderBrushProperty] = new DynamicResourceExtension("B.Border");
        ToolTip.SetTip(button, tip);
        button.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            run();
        };
        return button;
    }

    private void RefreshStrength()
    {
        var password = _password.Text ?? "";
        // An empty password clears both the label and the bar instead of rating an empty string.
        if (password.Length == 0)
        {
            _strengthHost.Child = null;
            _strengthBar.Child = null;
            return;
        }
        var strength = PasswordHealth.StrengthOf(password);
        var hex = _state.Theme.ToneColor(PasswordHealth.ToneOf(strength));
        var tint = new SolidColorBrush(hex);

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var label = Ui.Mono(PasswordHealth.Label(strength), 11, "B.TextMute");
        label.Foreground = tint;
        line.Children.Add(label);
        // The cast truncates, e.g. 47.9 bits is shown as 47 bit.
        line.Children.Add(Ui.Mono($"· {(int)PasswordHealth.EntropyBits(password)} bit", 11, "B.TextMute"));
        _strengthHost.Child = line;
        _strengthBar.Child = Ui.ProgressBar(PasswordHealth.Fraction(strength), 4, tint);
    }

    private async Task CopyPassword()
    {
        var password = _password.Text ?? "";
        // Nothing is copied for an empty password, and nothing happens if the window has no
        // clipboard.
        if (password.Length == 0) return;
        var clipboard = Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(password);
    }

    // MARK: — Generator

    private void RebuildGenerator()
    {
        // Option changes can only come from the open panel, so a closed panel is never rebuilt.
        if (!_showGenerator) return;

        var top = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto") };
        var modes = Ui.Segmented(new (GenMode, string)[]
        {
            (GenMode.Characters, Tr.L("Zeichen", "Characters")),
            (GenMode.Passphrase, Tr.L("Wörter", "Words")),
        }, _genMode, mode =>
        {
            // A mode switch rebuilds the whole panel so the other options and entropy appear.
            _genMode = mode;
            RebuildGenerator();
        }, height: 28);
        modes.MinWidth = 190;                       // damit es nicht umbricht
        top.Children.Add(modes);

        // The figure comes from the generator settings, not from the password currently in the
        // field.
        var bits = Ui.Mono($"{(int)CurrentEntropy} bit", 12, "B.TextMute");
        bits.Foreground = new SolidColorBrush(_state.Theme.BrandColor(EntropyHex));
        bits.HorizontalAlignment = HorizontalAlignment.Right;
        ToolTip.SetTip(bits, Tr.L("Zufall, der in das Passwort einfließt. Ab 80 bit ist Raten aussichtslos.",
                                  "Randomness going into the password. Beyond 80 bits, guessing is hopeless."));
        Grid.SetColumn(bits, 2);
        top.Children.Add(bits);

        var inner = Ui.Stack(12, children: new[] { top });
        // Only the options of the active mode are shown.
        inner.Children.Add(_genMode == GenMode.Characters ? CharacterOptions() : PassphraseOptions());

        var generate = new Border
        {
            Child = GenerateLabel(),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 7),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        generate[!Border.BackgroundProperty] = new DynamicResourceExtension("B.Surface3");
        generate[!Border.BorderBrushProperty] = new DynamicResourceExtension("B.Primary");
        generate.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            Generate();
        };
        inner.Children.Add(generate);

        // The new card replaces the previous panel in the host on every rebuild.
        var panel = Ui.Card(inner, 14);
        panel.CornerRadius = new CornerRadius(10);
        _generatorHost.Child = panel;
    }

    private Control GenerateLabel()
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        line.Children.Add(Ui.Icon("arrow.clockwise", 12, "B.Text"));
        line.Children.Add(Ui.Label(Tr.L("Erzeugen und übernehmen", "Generate and use"), 13, bold: true));
        return line;
    }

    private Control CharacterOptions()
    {
        // Length is limited to 8 to 64 by the slider; a change is stored and the panel rebuilt so
        // the entropy figure updates.
        var length = SliderRow(Tr.L("Länge", "Length"), _genOptions.Length, 8, 64,
            v => { _genOptions.Length = v; RebuildGenerator(); });

        var toggles = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        toggles.Children.Add(ClassToggle("a–z", _genOptions.Lowercase, () => ToggleClass(o => o.Lowercase = !o.Lowercase)));
        toggles.Children.Add(ClassToggle("A–Z", _genOptions.Uppercase, () => ToggleClass(o => o.Uppercase = !o.Uppercase)));
        toggles.Children.Add(ClassToggle("0–9", _genOptions.Digits, () => ToggleClass(o => o.Digits = !o.Digits)));
        toggles.Children.Add(ClassToggle("!#$%", _genOptions.Symbols, () => ToggleClass(o => o.Symbols = !o.Symbols)));
        // Avoiding look-alike characters is not a character class, so it bypasses the
        // at-least-one-class rule in ToggleClass.
        toggles.Children.Add(ClassToggle(Tr.L("ohne 0O1l", "no 0O1l"), _genOptions.AvoidAmbiguous,
            () => { _genOptions.AvoidAmbiguous = !_genOptions.AvoidAmbiguous; RebuildGenerator(); }));

        var panel = Ui.Stack(10, children: new Control[] { length });
        panel.Children.Add(toggles);
        return panel;
    }

    /// <summary>Schaltet eine Zeichenklasse um; die letzte eingeschaltete bleibt an.</summary>
    private void ToggleClass(Action<PasswordGenerator.Options> flip)
    {
        flip(_genOptions);
        // Example: with only digits on, clicking 0–9 turns them off, no class is left, and the
        // second flip turns them back on, so nothing changes.
        if (!_genOptions.AnyClassEnabled) flip(_genOptions);   // mindestens eine Klasse muss an bleiben
        RebuildGenerator();
    }

    private Control PassphraseOptions()
    {
        // Passphrases have 3 to 12 words.
        var words = SliderRow(Tr.L("Wörter", "Words"), _genPhrase.Words, 3, 12,
            v => { _genPhrase.Words = v; RebuildGenerator(); });

        var toggles = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        toggles.Children.Add(ClassToggle(Tr.L("Großschreibung", "Capitalise"), _genPhrase.Capitalize,
            () => { _genPhrase.Capitalize = !_genPhrase.Capitalize; RebuildGenerator(); }));
        toggles.Children.Add(ClassToggle(Tr.L("Zahl anhängen", "Append number"), _genPhrase.AppendNumber,
            () => { _genPhrase.AppendNumber = !_genPhrase.AppendNumber; RebuildGenerator(); }));
        // The separators act like radio buttons: a click sets that mark, and only the one equal to
        // the current separator is highlighted.
        foreach (var mark in new[] { "-", ".", "_" })
            toggles.Children.Add(ClassToggle(mark, _genPhrase.Separator == mark,
                () => { _genPhrase.Separator = mark; RebuildGenerator(); }));

        var panel = Ui.Stack(10, children: new Control[] { words });
        panel.Children.Add(toggles);
        return panel;
    }

    private Control SliderRow(string caption, int value, int min, int max, Action<int> onChange)
    {
        var slider = new Slider { Minimum = min, Maximum = max, Value = value,
            SmallChange = 1, LargeChange = 4 };
        // Shows the value rounded to a whole number, e.g. 12.6 is shown as 13.
        var number = Ui.Mono(value.ToString(), 12, "B.Text");
        number.Width = 26;
        number.TextAlignment = TextAlignment.Right;

        // Nur beim Loslassen neu erzeugen, nicht bei jeder Pixelbewegung.
        slider.AddHandler(InputElement.PointerReleasedEvent, (_, _) => onChange((int)Math.Round(slider.Value)),
            RoutingStrategies.Tunnel);
        slider.PropertyChanged += (_, e) =>
        {
            // The number follows the slider while dragging, even though the options change only on
            // release.
            if (e.Property == RangeBase.ValueProperty) number.Text = ((int)Math.Round(slider.Value)).ToString();
        };

        var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"), ColumnSpacing = 10 };
        row.Children.Add(Ui.Mono(caption, 12, "B.TextDim"));
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);
        Grid.SetColumn(number, 2);
        row.Children.Add(number);
        return row;
    }

    private Control ClassToggle(string label, bool isOn, Action run)
    {
        // The look is fixed when created; callers rebuild the panel after a click so the new on or
        // off state is shown.
        var text = Ui.Mono(label, 12, isOn ? "B.Text" : "B.TextDim");
        var button = new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 6),
            BorderThickness = new Thickness(1),
        };
        button[!Border.BackgroundProperty] = new DynamicResourceExtension(isOn ? "B.Surface3" : "B.Surface2");
        button[!Border.BorderBrushProperty] = new DynamicResourceExtension(isOn ? "B.Primary" : "B.Border");
        button.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            run();
        };
        return button;
    }

    // MARK: — Entropie und Aktionen

    private double CurrentEntropy => _genMode switch
    {
        GenMode.Characters => PasswordGenerator.EntropyBits(_genOptions),
        _ => PasswordGenerator.EntropyBits(_genPhrase),
    };

    /// <summary>
    /// Picks the colour for the entropy figure by thresholds: e.g. 50 bits falls below 65 and takes
    /// the second value, 70 bits the third, and 90 or more the last.
    /// </summary>
    private string EntropyHex => CurrentEntropy switch
    {
        < 45 => "ff2d78",
        < 65 => "ffb020",
        < 90 => "22e6ff",
        _ => "34c759",
    };

    private void Generate()
    {
        var value = _genMode == GenMode.Characters
            ? PasswordGenerator.Generate(_genOptions)
            : PasswordGenerator.GeneratePassphrase(_genPhrase);
        // An empty result leaves the current password untouched.
        if (value.Length == 0) return;
        // Setting the text also fires TextChanged and so the strength refresh; the generated
        // password is then made visible.
        _password.Text = value;
        _revealed = true;
        _password.RevealPassword = true;
        RefreshStrength();
    }

    private void RefreshFolderPick()
    {
        var current = (_folder.Text ?? "").Trim();
        // The trimmed text decides the label, so spaces alone count as no folder.
        var shown = current.Length == 0 ? Tr.L("Ohne Ordner", "No folder") : current;

        _folderPick.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                new TextBlock { Text = shown, FontSize = 13.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis },
                Ui.Icon("chevron.down", 10, "B.TextMute"),
            },
        };
        // Without any folders in the vault there is nothing to pick, so the button is hidden and
        // the text box alone is used.
        _folderPick.IsVisible = _state.VaultFolders.Count > 0;
    }

    private List<MenuEntry> FolderPickMenu()
    {
        // Each item writes its value into the folder text box, which then updates the button
        // through TextChanged.
        MenuEntry Pick(string title, string value, bool active) => new()
        {
            Title = title,
            Icon = active ? "checkmark" : null,
            Action = () => _folder.Text = value,
        };

        var current = (_folder.Text ?? "").Trim();
        var items = new List<MenuEntry>
        {
            Pick(Tr.L("Ohne Ordner", "No folder"), "", current.Length == 0),
        };
        if (_state.VaultFolders.Count > 0) items.Add(MenuEntry.Separator());
        // Each folder is listed with its count and checked when it matches the trimmed text
        // exactly.
        foreach (var (name, count) in _state.VaultFolders)
            items.Add(Pick($"{name}   {count}", name, current == name));
        return items;
    }

    private void RebuildExpiry()
    {
        var steps = new (int, string)[]
        {
            (0, Tr.L("Nie", "Never")),
            (90, Tr.L("90 Tage", "90 days")),
            (180, Tr.L("180 Tage", "180 days")),
            (365, Tr.L("1 Jahr", "1 year")),
        };
        // A stored value that is not one of the steps is shown as Never but not changed here.
        var selected = steps.Any(x => x.Item1 == _expiryDays) ? _expiryDays : 0;
        // Picking a step stores it and rebuilds the control so the new step is shown as selected.
        _expiryHost.Child = Ui.Segmented(steps, selected, days =>
        {
            _expiryDays = days;
            RebuildExpiry();
        }, height: 30);
    }

    private Control MetaLine()
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        line.Children.Add(Ui.Mono(Tr.L("Passwort geändert: ", "Password changed: ") + Fmt(_draft.PasswordChanged),
                                  10, "B.TextMute"));
        // The expiry part appears only when the entry has an expiry date.
        if (_draft.ExpiryDate is { } expires)
            line.Children.Add(Ui.Mono("· " + Tr.L("läuft ab: ", "expires: ") + Fmt(expires), 11, "B.TextMute"));
        return line;
    }

    /// <summary>
    /// Fractional seconds are dropped; "g" gives the short date and time in the current culture and
    /// in local time.
    /// </summary>
    private static string Fmt(double epochSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds((long)epochSeconds).LocalDateTime.ToString("g");

    // MARK: — Speichern

    /// <remarks>
    /// Der Rückgabewert zeigt, ob der Aufrufer das Sheet schließen soll.
    /// </remarks>
    private bool Save()
    {
        // All fields are written onto the entry before any check, so on a rejected save the entry
        // already holds the edits.
        _draft.Title = _title.Text ?? "";
        _draft.Username = _username.Text ?? "";
        _draft.Password = _password.Text ?? "";
        _draft.Notes = _notes.Text ?? "";
        _draft.Folder = _folder.Text ?? "";
        _draft.ExpiryDays = _expiryDays;
        // Entries are trimmed and blank rows dropped, e.g. [" a.com ", "", "b.com"] becomes
        // [a.com, b.com].
        _draft.Urls = _urlRows.Select(u => u.Trim()).Where(u => u.Length > 0).ToList();

        // A title of only spaces counts as empty; focus moves to the title box and the sheet stays
        // open.
        if (_draft.Title.Trim().Length == 0)
        {
            _title.Focus();
            return false;
        }

        if (_state.SaveCredential(_draft))
            return true;

        // Gesperrter Tresor: den Entwurf behalten und sagen, warum nichts passiert ist.
        MessageSheet.Show(this, Tr.L("Nicht gespeichert", "Not saved"),
                          Tr.L("Der Tresor ist gesperrt. Entsperre ihn in den Einstellungen und versuche es noch einmal.",
                               "The vault is locked. Unlock it in Settings and try again."));
        return false;
    }

    private async Task ConfirmDelete()
    {
        // Cancelling leaves the entry and the sheet as they are.
        if (!await ConfirmSheet.Ask(this,
                Tr.L("Löschen", "Delete"),
                Tr.L("Diesen Eintrag löschen? Das Passwort ist danach weg.", "Delete this entry? The password is gone afterwards.")))
            return;
        _state.DeleteCredential(_draft.Id);
        // Set before closing so whoever opened the sheet can tell the entry was deleted.
        DeleteRequested = true;
        Close();
    }

    /// <summary>
    /// Chooses between a random character password and a word passphrase.
    /// </summary>
    private enum GenMode { Characters, Passphrase }
}
