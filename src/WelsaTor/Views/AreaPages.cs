using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using Lanbelix.Core.Sync;
using WelsaTor.Views.Sheets;

namespace WelsaTor.Views;

/// <summary>Gemeinsamer Rahmen der Bereiche neben den Notizen: eine scrollende Spalte, die sich neu aufbaut.</summary>
public abstract class AreaPage : UserControl
{
    protected readonly AppState State;
    protected readonly StackPanel Body = new() { Spacing = 14, Margin = new Thickness(28, 20), MaxWidth = 860, MinWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
    protected readonly TextBlock Status = Ui.Dim("", 13);

    protected AreaPage(AppState state)
    {
        State = state;
        Content = new ScrollViewer { Content = Body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Status.TextWrapping = TextWrapping.Wrap;
        Rebuild();
    }

    public void Rebuild()
    {
        Body.Children.Clear();
        Build();
    }

    protected abstract void Build();

    protected Window Owner => (Window)TopLevel.GetTopLevel(this)!;

    protected static Control Buttons(params Control[] buttons) => Ui.Stack(8, Orientation.Horizontal, buttons);

    /// <summary>Eine Listenzeile; Höhe und Abstand folgen der Dichte.</summary>
    protected Border ListRow(Control content, Action? open, double padV = 3)
    {
        content.VerticalAlignment = VerticalAlignment.Center;
        var row = new Border { Child = content, MinHeight = State.Theme.RowHeight, Padding = new Thickness(12, padV), CornerRadius = new CornerRadius(9) };
        Ui.Hoverable(row, "Transparent", "B.Surface2");
        if (open != null) Ui.OnClick(row, open);
        return row;
    }

    /// <summary>Führt eine Server-Aktion aus und zeigt ihren Fehler im Status.</summary>
    protected async Task Run(Func<Task> work)
    {
        try
        {
            Status.Text = "";
            await work();
        }
        catch (Exception e) when (e is CloudException or DavException or HttpRequestException or InvalidOperationException)
        {
            Status.Text = e.Message;
        }
        Rebuild();
    }
}

/// <summary>Einstellungen: Darstellung, Sprache, Lanbelix Cloud mit E2EE, der Anthropic-Schlüssel.</summary>
public sealed class SettingsPage : AreaPage
{
    public SettingsPage(AppState state) : base(state) { }

    protected override void Build()
    {
        Body.Children.Add(Ui.SectionLabel(Tr.L("Darstellung", "Appearance")));
        Body.Children.Add(Ui.Segmented([(Appearance.System, "System"), (Appearance.Light, Tr.L("Hell", "Light")), (Appearance.Dark, Tr.L("Dunkel", "Dark"))],
            State.Appearance, v => { State.Appearance = v; Rebuild(); }));
        Body.Children.Add(Ui.Segmented([(Accent.System, "System"), (Accent.Lanbelix, "Lanbelix"), (Accent.Nord, "Nord")],
            State.Accent, v => { State.Accent = v; Rebuild(); }));
        Body.Children.Add(Ui.Segmented([(Density.Komfortabel, Localized.Of(Density.Komfortabel)), (Density.Kompakt, Localized.Of(Density.Kompakt))],
            State.Density, v => { State.Density = v; Rebuild(); }));
        Body.Children.Add(Ui.Segmented([(CaretShape.Line, Tr.L("Strich-Cursor", "Line caret")), (CaretShape.Block, Tr.L("Block-Cursor", "Block caret"))],
            Raw.ToCaretShape(State.Prefs.CaretShape), v => { State.Prefs.CaretShape = Raw.Of(v); State.SavePrefs(); State.ApplyTheme(); Rebuild(); }));
        Body.Children.Add(Ui.Segmented([(CaretColorMode.HighContrast, Tr.L("Hoher Kontrast", "High contrast")), (CaretColorMode.Accent, Tr.L("Akzentfarbe", "Accent colour"))],
            Raw.ToCaretColorMode(State.Prefs.CaretColorMode), v => { State.Prefs.CaretColorMode = Raw.Of(v); State.SavePrefs(); State.ApplyTheme(); Rebuild(); }));
        Body.Children.Add(Ui.SectionLabel(Tr.L("Sprache", "Language")));
        Body.Children.Add(Ui.Segmented([(AppLanguage.System, "System"), (AppLanguage.De, "Deutsch"), (AppLanguage.En, "English")],
            State.Language, v => State.Language = v));

        var cloud = State.Cloud;
        Body.Children.Add(Ui.SectionLabel("Lanbelix Cloud"));
        if (!cloud.SignedIn)
        {
            Body.Children.Add(Ui.Dim(Tr.L("Nicht angemeldet.", "Not signed in."), 13));
            Body.Children.Add(Buttons(Ui.PrimaryButton(Tr.L("Anmelden …", "Sign in …"), async () =>
            {
                if (await CloudAccountSheet.Show(Owner, State)) State.Reload();
                Rebuild();
            })));
        }
        else
        {
            Body.Children.Add(Ui.Label(Tr.L("Angemeldet als ", "Signed in as ") + cloud.Email + " · " + cloud.BaseUrl, 13.5));
            Body.Children.Add(Buttons(
                Ui.PrimaryButton(Tr.L("Jetzt abgleichen", "Sync now"), () => _ = Run(async () =>
                {
                    var result = await cloud.Sync();
                    State.Reload();
                    Status.Text = Tr.L($"Abgeglichen: {result?.Records.Count ?? 0} Datensätze empfangen.", $"Synced: {result?.Records.Count ?? 0} records received.");
                })),
                Ui.GhostButton(Tr.L("Abmelden", "Sign out"), () => _ = Run(cloud.SignOut))));
            if (!cloud.E2EEEnabled)
                Body.Children.Add(Buttons(Ui.GhostButton(Tr.L("Ende-zu-Ende-Verschlüsselung einrichten …", "Set up end-to-end encryption …"),
                    async () => { await E2EESetupSheet.Show(Owner, State); Rebuild(); })));
            else if (cloud.Locked)
                Body.Children.Add(Buttons(Ui.GhostButton(Tr.L("Entsperren …", "Unlock …"),
                    async () => { await E2EEUnlockSheet.Show(Owner, State); State.Reload(); Rebuild(); })));
            else
                Body.Children.Add(Buttons(Ui.GhostButton(Tr.L("Passphrase ändern …", "Change passphrase …"),
                    async () => { await E2EEChangePassphraseSheet.Show(Owner, State); Rebuild(); })));
        }
        Body.Children.Add(Status);

        Body.Children.Add(Ui.SectionLabel(Tr.L("KI", "AI")));
        var key = Ui.Field(State.HasAnthropicKey ? Tr.L("Schlüssel hinterlegt", "Key stored") : "sk-ant-…", "", password: true);
        key.Width = 360;
        Body.Children.Add(Buttons(key, Ui.GhostButton(Tr.L("Sichern", "Save"), () => { State.SetAnthropicKey(key.Text ?? ""); Rebuild(); })));
    }
}

/// <summary>Der Tresor: Einträge öffnen und anlegen, CSV-Import, JSON-Export.</summary>
public sealed class VaultPage : AreaPage
{
    public VaultPage(AppState state) : base(state) { }

    protected override void Build()
    {
        bool locked = State.Vault.IsLocked;
        var buttons = Buttons(Ui.PrimaryButton(Tr.L("Neuer Eintrag", "New entry"), () => _ = Edit(new Credential(), true)),
            Ui.GhostButton(Tr.L("CSV importieren …", "Import CSV …"), () => _ = PickImport()),
            Ui.GhostButton(Tr.L("JSON exportieren …", "Export JSON …"), () => _ = PickExport()));
        buttons.IsEnabled = !locked;
        Body.Children.Add(buttons);
        Body.Children.Add(Status);
        if (locked)
        {
            Body.Children.Add(Ui.Dim(Tr.L("Der Tresor ist gesperrt. Richte in den Einstellungen die Ende-zu-Ende-Verschlüsselung ein oder entsperre sie.",
                "The vault is locked. Set up or unlock end-to-end encryption in Settings."), 13.5));
            return;
        }
        foreach (var c in State.Vault.Credentials())
            Body.Children.Add(ListRow(Ui.Row("*,*,*", Ui.Label(c.Title, 14, true), Ui.Dim(c.Username), Ui.Mono(c.Host)), () => _ = Edit(c, false)));
    }

    private async Task Edit(Credential c, bool isNew)
    {
        await CredentialEditor.Open(Owner, State, c, isNew);
        Rebuild();
    }

    /// <summary>Liest eine CSV eines Passwortmanagers ein; die Zahl der Einträge, null wenn sie unbrauchbar ist.</summary>
    public int? ImportCsv(string path)
    {
        var list = VaultImport.CredentialsFromCsv(File.ReadAllText(path));
        if (list == null) return null;
        return list.Count(State.SaveCredential);
    }

    /// <summary>Schreibt die Konten als JSON; die Zahl der übersprungenen Einträge.</summary>
    public int ExportJson(string path)
    {
        var plan = VaultExport.Plan(State.Vault.Credentials());
        File.WriteAllBytes(path, VaultExport.Json(plan.Accounts));
        return plan.Skipped;
    }

    private async Task PickImport()
    {
        var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            FileTypeFilter = [new FilePickerFileType("CSV") { Patterns = ["*.csv"] }],
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        int? count = ImportCsv(path);
        Status.Text = count is { } n ? Tr.L($"{n} Einträge importiert.", $"{n} entries imported.")
                                     : Tr.L("Diese CSV enthält keine verwendbaren Einträge.", "This CSV holds no usable entries.");
        Rebuild();
    }

    private async Task PickExport()
    {
        var file = await Owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = "Lanbelix-Konten.json", DefaultExtension = "json" });
        if (file?.TryGetLocalPath() is not { } path) return;
        int skipped = ExportJson(path);
        Status.Text = Tr.L($"Exportiert; {skipped} Einträge ohne Login oder Passwort übersprungen.", $"Exported; {skipped} entries without login or password skipped.");
        Rebuild();
    }
}

/// <summary>Kalender: ein CalDAV-Konto hinzufügen, die Termine der kommenden Wochen, neu und öffnen.</summary>
public sealed class CalendarPage : AreaPage
{
    public const int Days = 28;

    public CalendarPage(AppState state) : base(state) { }

    protected override void Build()
    {
        var dav = State.Dav;
        var server = Ui.Field("https://dav.example.org/", "");
        var user = Ui.Field(Tr.L("Benutzer", "User"), "");
        var password = Ui.Field(Tr.L("Passwort", "Password"), "", password: true);
        Body.Children.Add(Ui.SectionLabel(Tr.L("CalDAV-Konto hinzufügen", "Add a CalDAV account")));
        var form = Ui.Row("2*,*,*,Auto", server, user, password, Ui.GhostButton(Tr.L("Hinzufügen", "Add"),
            () => _ = AddAccount(server.Text ?? "", user.Text ?? "", password.Text ?? "")));
        form.ColumnSpacing = 8;
        Body.Children.Add(form);
        Body.Children.Add(Status);
        if (dav.Accounts.Count == 0) return;

        Body.Children.Add(Ui.Row("*,Auto", Ui.Dim(dav.Status.Message),
            Buttons(Ui.GhostButton(Tr.L("Abgleichen", "Sync"), () => _ = Run(dav.Sync)),
                    Ui.PrimaryButton(Tr.L("Neuer Termin", "New event"), () => _ = Open(null)))));
        foreach (var c in dav.Calendars)
            Body.Children.Add(Ui.Stack(8, Orientation.Horizontal, Ui.Dot(new SolidColorBrush(State.Theme.BrandColor(c.ColorHex)), 10, false), Ui.Label(c.Title, 13.5)));

        foreach (var day in dav.Occurrences(DateTime.Today, DateTime.Today.AddDays(Days)).GroupBy(e => e.Start.Date))
        {
            Body.Children.Add(Ui.SectionLabel(day.Key.ToString("dddd, d. MMMM", LocState.Culture)));
            foreach (var e in day)
                Body.Children.Add(ListRow(Ui.Row("Auto,70,*", Ui.Dot(new SolidColorBrush(State.Theme.BrandColor(dav.Calendar(e.CalendarId)?.ColorHex ?? "22e6ff")), 9, false),
                    Ui.Mono(e.AllDay ? Tr.L("ganztägig", "all day") : e.Start.ToString("HH:mm")), Ui.Label(e.Summary)), () => _ = Open(e)));
        }
    }

    public Task AddAccount(string server, string user, string password) => Run(() => State.Dav.AddAccount(server, user, password));

    private async Task Open(CalEvent? e)
    {
        await EventEditor.Show(Owner, State, e, null);
        await State.Dav.Pending;
        Rebuild();
    }
}

/// <summary>Aufgaben: die gespeicherten Todos nach Abschnitten, nur zum Lesen.</summary>
public sealed class TasksPage : AreaPage
{
    public TasksPage(AppState state) : base(state) { }

    protected override void Build()
    {
        var todos = State.Todos();
        foreach (var group in Localized.SectionOrder)
        {
            var items = todos.Where(t => t.Group == group).ToList();
            if (items.Count == 0) continue;
            Body.Children.Add(Ui.SectionLabel(Localized.Of(group)));
            foreach (var t in items)
            {
                var text = Ui.Label(t.Text, 14);
                if (t.Done) { text.TextDecorations = TextDecorations.Strikethrough; text[!TextBlock.ForegroundProperty] = Ui.Res("B.TextMute"); }
                Control box = t.Done ? Ui.Icon("checkmark.square.fill", 13, "B.Success")
                    : new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1.5), [!Border.BorderBrushProperty] = Ui.Res("B.TextMute") };
                Body.Children.Add(ListRow(Ui.Row("Auto,12,*,Auto,Auto", box,
                    new Panel(), text, Ui.Dot(new SolidColorBrush(State.Theme.PriorityColor(t.Prio)), 8, false), Ui.Mono("  " + t.LocalizedDue())), null, State.Theme.TodoPadV - 6));
            }
        }
    }
}

/// <summary>Planer: die Termine nach Wochentag, das Wochenende nach Prefs.ShowWeekend; nur zum Lesen.</summary>
public sealed class PlannerPage : AreaPage
{
    public PlannerPage(AppState state) : base(state) { }

    protected override void Build()
    {
        int days = State.Prefs.ShowWeekend ? 7 : 5;
        var week = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", days))), ColumnSpacing = 10 };
        var events = State.PlannerEvents();
        for (int d = 0; d < days; d++)
        {
            // Wochentag 0 ist Montag.
            var column = Ui.Stack(6, Orientation.Vertical, Ui.SectionLabel(LocState.Culture.DateTimeFormat.GetDayName((DayOfWeek)((d + 1) % 7))));
            foreach (var e in events.Where(e => e.Weekday == d))
                column.Children.Add(new Border
                {
                    Child = Ui.Stack(2, Orientation.Vertical, Ui.Mono(e.Time, 11), Ui.Label(e.Title, 13.5)),
                    BorderBrush = new SolidColorBrush(State.Theme.BrandColor(e.ColorHex)), BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(8, 4),
                });
            Grid.SetColumn(column, d);
            week.Children.Add(column);
        }
        Body.MaxWidth = double.PositiveInfinity;
        Body.HorizontalAlignment = HorizontalAlignment.Stretch;
        Body.Children.Add(week);
    }
}
