/*
 * Turns MenuEntry lists into Avalonia menu controls coloured from an AppTheme. Build makes one
 * control per entry: a Separator for the title "-", otherwise a MenuItem whose header holds an
 * optional icon and the title, with submenus built recursively. Flyout, Menu and Items all wrap
 * that same list. Attach builds a new flyout each time it opens, calling the entries delegate
 * again so the menu reflects the state at that moment.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanbelix.Core.Theme;

namespace WelsaTor.Views;

/// Theme-getreue Menüs: Symbole vor den Einträgen, destruktive Einträge in Rot.
public static class ThemedMenu
{
    public static MenuFlyout Flyout(AppTheme theme, IEnumerable<MenuEntry> entries)
    {
        // Opens where the pointer is.
        var f = new MenuFlyout { Placement = PlacementMode.Pointer };
        foreach (var c in Build(theme, entries)) f.Items.Add(c);
        return f;
    }

    /// Dasselbe Menü als `ContextMenu` für `Control.ContextMenu` (rechte Maustaste auf Desktop, Long-Press auf dem iPad).
    public static ContextMenu Menu(AppTheme theme, IEnumerable<MenuEntry> entries)
    {
        var c = new ContextMenu();
        foreach (var item in Build(theme, entries)) c.Items.Add(item);
        return c;
    }

    /// Die Menüeinträge wie für einen `MenuFlyout` gebaut – für Submenüs.
    public static List<Control> Items(AppTheme theme, IEnumerable<MenuEntry> entries) => Build(theme, entries);

    private static List<Control> Build(AppTheme theme, IEnumerable<MenuEntry> entries)
    {
        var result = new List<Control>();

        foreach (var e in entries)
        {
            // Trennlinie.
            if (e.Title == "-")
            {
                result.Add(new Separator());
                continue;
            }
            // Icons use Danger for destructive entries and Primary for the rest. Disabled entries
            // override both with TextMute, and the title follows the same order, with Text as the
            // default.
            var tint = e.Destructive ? new SolidColorBrush(theme.Danger) : new SolidColorBrush(theme.Primary);
            var title = new TextBlock
            {
                Text = e.Title,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = e.Disabled ? new SolidColorBrush(theme.TextMute)
                    : e.Destructive ? new SolidColorBrush(theme.Danger)
                    : new SolidColorBrush(theme.Text),
            };
            // Symbol FEST im 18-Punkt-Feld (zentriert), damit der Text überall gleich weit einrückt.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (e.Icon is { } symbol)
            {
                var glyph = Ui.Glyph(theme, symbol, size: 13,
                    foreground: e.Disabled ? new SolidColorBrush(theme.TextMute) : tint);
                // The fixed 18 width lines up the titles of entries with icons. Entries without an
                // icon do not reserve this space.
                glyph.Width = 18;
                glyph.VerticalAlignment = VerticalAlignment.Center;
                header.Children.Add(glyph);
            }
            header.Children.Add(title);

            var mi = new MenuItem { Header = header, IsEnabled = !e.Disabled };

            // A non-empty submenu takes precedence: such an entry gets no click handler, even if
            // it has an Action. An empty submenu list falls through to the Action.
            if (e.Submenu is { Count: > 0 })
            {
                foreach (var sub in Build(theme, e.Submenu))
                    mi.Items.Add(sub);
            }
            else if (e.Action is { } action)
            {
                mi.Click += (_, _) => action();
            }

            result.Add(mi);
        }

        return result;
    }

    /// Öffnet das Menü per Kontextanforderung (Rechtsklick, Long-Press), auf Wunsch auch per Klick auf einen Button.
    public static void Attach(Control target, AppTheme theme, Func<List<MenuEntry>> entries, bool onLeftClick = false)
    {
        target.ContextRequested += (_, e) =>
        {
            // entries() is called and the controls are rebuilt on every request.
            Flyout(theme, entries()).ShowAt(target, showAtPointer: true);
            e.Handled = true;
        };
        if (!onLeftClick) return;
        // onLeftClick has an effect only when the target is a Button.
        if (target is Button button)
            button.Click += (_, _) => Flyout(theme, entries()).ShowAt(target);
    }
}
