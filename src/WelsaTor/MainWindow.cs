using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using WelsaTor.Views;

namespace WelsaTor;

/// <summary>
/// Das Hauptfenster: oben der Name des Bereichs und der Knopf für den Navigator, darunter der
/// Bereich von <see cref="AppState.View"/>. Strg+1…5 und Strg+, wechseln den Bereich.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly AppState _state;
    private readonly ContentControl _area = new() { Name = "AreaHost" };
    private readonly TextBlock _title;
    private readonly Panel _overlay = new();
    private readonly Dictionary<AppViewKind, Control> _views = new();

    public NotesView NotesView => (NotesView)ViewFor(AppViewKind.Notes);

    public NavigatorPanel? Navigator { get; private set; }

    public MainWindow(AppState state)
    {
        _state = state;
        Title = "Lanbelix";
        Width = state.Prefs.WindowWidth ?? 1280;
        Height = state.Prefs.WindowHeight ?? 800;
        MinWidth = 760;
        MinHeight = 480;
        this[!BackgroundProperty] = Ui.Res("B.Canvas");

        _title = Ui.Label("", 15, bold: true);
        var navButton = new Border
        {
            Child = Ui.Icon("slider.horizontal.3", 14, "B.TextDim"), Width = 32, Height = 28,
            CornerRadius = new CornerRadius(7), Name = "NavigatorButton",
        };
        ToolTip.SetTip(navButton, Tr.L("Bereiche", "Areas"));
        Ui.Hoverable(navButton, "Transparent", "B.Surface2");
        Ui.OnClick(navButton, ToggleNavigator);
        var header = Ui.Row("*,Auto", _title, navButton);
        header.Margin = new Thickness(16, 8, 12, 8);

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        root.Children.Add(header);
        var line = Ui.Hairline();
        Grid.SetRow(line, 1);
        root.Children.Add(line);
        Grid.SetRow(_area, 2);
        root.Children.Add(_area);
        Grid.SetRowSpan(_overlay, 3);
        root.Children.Add(_overlay);
        Content = root;

        AddHandler(KeyDownEvent, OnShortcut, RoutingStrategies.Tunnel);
        state.Changed += OnStateChanged;
        Closing += (_, _) =>
        {
            _state.Prefs.WindowWidth = Width;
            _state.Prefs.WindowHeight = Height;
            _state.SavePrefs();
        };
        ShowArea();
    }

    private Control ViewFor(AppViewKind kind)
    {
        if (!_views.TryGetValue(kind, out var view))
            _views[kind] = view = kind switch
            {
                AppViewKind.Notes => new NotesView(_state),
                AppViewKind.Tasks => new TasksPage(_state),
                AppViewKind.Planner => new PlannerPage(_state),
                AppViewKind.Calendar => new CalendarPage(_state),
                AppViewKind.Vault => new VaultPage(_state),
                AppViewKind.Settings => new SettingsPage(_state),
                _ => new TextBlock { Text = kind.Label(), Margin = new Thickness(24) },
            };
        return view;
    }

    private void ShowArea()
    {
        _title.Text = _state.View.Label();
        var view = ViewFor(_state.View);
        // The other areas show what the workspace holds now, so they are rebuilt on entry.
        if (view is AreaPage page) page.Rebuild();
        _area.Content = view;
    }

    private void OnStateChanged(string what)
    {
        switch (what)
        {
            case "View": ShowArea(); break;
            case "Notes": NotesView.RefreshAll(); NotesView.LoadSelection(); break;
            case "FocusMode": NotesView.ApplyFocusMode(); break;
            case "Theme": NotesView.ApplyTheme(); break;
            case "AnthropicKey": NotesView.RefreshAll(); break;
            case "Language":
                _views.Clear();
                ShowArea();
                break;
        }
    }

    /// <summary>Öffnet den Navigator neu (seine Auswahl folgt dem aktuellen Bereich) oder schließt ihn.</summary>
    public void ToggleNavigator()
    {
        if (Navigator is { IsVisible: true })
        {
            Navigator.IsVisible = false;
            return;
        }
        _overlay.Children.Clear();
        Navigator = new NavigatorPanel(_state);
        _overlay.Children.Add(Navigator);
    }

    private void OnShortcut(object? sender, KeyEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        var targets = Views.Navigator.Targets;
        int index = e.Key switch { Key.D1 => 0, Key.D2 => 1, Key.D3 => 2, Key.D4 => 3, Key.D5 => 4, _ => -1 };
        if (index >= 0 && index < targets.Count && targets[index].View != AppViewKind.Settings)
            _state.View = targets[index].View;
        else if (e.Key == Key.OemComma)
            _state.View = AppViewKind.Settings;
        else
            return;
        if (Navigator != null) Navigator.IsVisible = false;
        e.Handled = true;
    }
}
