/*
 * A floating card that lists the navigator targets, placed top right inside a full-size
 * transparent panel. Dragging the head moves the card. The drag delta is added to the offset saved
 * in Prefs, kept within the panel's bounds by Clamp, and stored with SavePrefs when the pointer is
 * released. Clicking a row sets AppState.View and hides the panel, and so does the close button.
 * ApplyOffset turns the clamped offset into the card's margin and runs at construction, on each
 * pointer move and on each size change. Each row works out its selected state once, when it is
 * built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Theme;

namespace WelsaTor.Views;

/// Bereiche-Übersicht: per Ziehen am Kopf verschiebbar, die Position wird in den Einstellungen gespeichert.
public sealed class NavigatorPanel : UserControl
{
    /// <summary>
    /// Fixed card width. Clamp also uses it to work out how far left the card may go.
    /// </summary>
    public const double PanelWidth = 232;
    /// <summary>
    /// Gap above the card at offset zero. Clamp subtracts it again when limiting the vertical
    /// range.
    /// </summary>
    private const double TopInset = 64;
    private const double SideInset = 14;

    private readonly AppState _state;
    private readonly Border _card;
    /// <summary>
    /// Pointer position at the press, relative to this panel. It is null while no drag is running,
    /// and PointerMoved does nothing then.
    /// </summary>
    private Point? _pressAt;
    /// <summary>
    /// Delta of the drag in progress, not yet stored in Prefs. It is reset to zero on release.
    /// </summary>
    private Vector _drag;

    public NavigatorPanel(AppState state)
    {
        _state = state;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The null backgrounds here and on the inner panel leave the empty area outside the card
        // without hit testing, so pointer input there reaches whatever lies beneath.
        Background = null;
        IsHitTestVisible = true;

        var head = BuildHead();
        var rows = new StackPanel { Spacing = 1, Margin = new Thickness(0, 6) };
        for (var i = 0; i < Navigator.Targets.Count; i++)
        {
            var t = Navigator.Targets[i];
            // Settings keeps Strg+, wherever it sits in the list. Every other target shows its
            // position plus one.
            rows.Children.Add(Row(t, t.View == AppViewKind.Settings ? "Strg+," : $"Strg+{i + 1}"));
        }

        var card = new StackPanel { Width = PanelWidth };
        card.Children.Add(head);
        card.Children.Add(Ui.Hairline());
        card.Children.Add(rows);

        _card = new Border
        {
            Child = card,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, TopInset, SideInset, 0),
            BoxShadow = new BoxShadows(new BoxShadow { Blur = 24, OffsetY = 8, Color = Color.FromArgb(110, 0, 0, 0) }),
        };
        // Bound to resources rather than set once, so the card follows later resource changes.
        _card.Bind(Border.BackgroundProperty, _card.GetResourceObservable("B.Surface"));
        _card.Bind(Border.BorderBrushProperty, _card.GetResourceObservable("B.Border"));

        var bounds = new Panel { Background = null };
        bounds.Children.Add(_card);
        Content = bounds;

        // Before layout the Bounds are zero, so Clamp returns (0,0) here: minX = -max(0, 0 - 232 -
        // 28) = 0 and maxY = 0.
        ApplyOffset();
        // Clamp needs the laid-out size, so the saved offset is applied again once it is known.
        SizeChanged += (_, _) => ApplyOffset();
    }

    private Control BuildHead()
    {
        // Three columns: the icon, the caption filling the middle, and the close button.
        var line = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"), ColumnSpacing = 8, Margin = new Thickness(12, 9) };
        line.Children.Add(Ui.Icon("slider.horizontal.3", 12, "B.TextMute"));
        var caption = Ui.SectionLabel(Tr.L("Bereiche", "Areas"));
        Grid.SetColumn(caption, 1);
        line.Children.Add(caption);
        var close = new Border
        {
            Child = Ui.Icon("xmark", 11, "B.TextMute"),
            Width = 20, Height = 20, CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
        };
        // Schließen per `PointerPressed`; `Handled = true` verhindert, dass der Kopf darunter ein Ziehen beginnt.
        close.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            e.Handled = true;
            IsVisible = false;
        };
        Grid.SetColumn(close, 2);
        line.Children.Add(close);

        // A transparent background, unlike a null one, makes the whole head strip receive presses.
        var head = new Border
        {
            Child = line,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        head.PointerPressed += (_, e) =>
        {
            // Only a left press starts a drag.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Measured against this non-moving panel rather than the head, which moves with the
            // card, so the delta stays steady during the drag.
            _pressAt = e.GetPosition(this);
            // Capturing keeps moves and the release going to the head even when the pointer leaves
            // it.
            e.Pointer.Capture(head);
        };
        head.PointerMoved += (_, e) =>
        {
            if (_pressAt is not { } press) return;
            // Only the live delta changes. ApplyOffset adds it to the stored offset, so the card
            // follows the pointer without writing Prefs.
            _drag = e.GetPosition(this) - press;
            ApplyOffset();
        };
        head.PointerReleased += (_, e) =>
        {
            // Capture is released first, even when no drag was started.
            e.Pointer.Capture(null);
            if (_pressAt is null) return;
            _pressAt = null;
            // Clamped before saving, so the stored offset stays in range. For example, a stored X
            // of -50 plus a drag of +80 gives 30, which is clamped to 0.
            var clamped = Clamp(new Vector(
                _state.Prefs.NavigatorOffsetX + _drag.X, _state.Prefs.NavigatorOffsetY + _drag.Y));
            _state.Prefs.NavigatorOffsetX = clamped.X;
            _state.Prefs.NavigatorOffsetY = clamped.Y;
            _state.SavePrefs();
            // Cleared before ApplyOffset, because the delta is now part of Prefs and would
            // otherwise be counted twice.
            _drag = default;
            ApplyOffset();
        };
        return head;
    }

    private Control Row(NavigatorTarget target, string shortcut)
    {
        // Worked out once. Rows built earlier keep this highlight when the view changes.
        var selected = _state.View == target.View;
        var line = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"), ColumnSpacing = 10 };
        line.Children.Add(Ui.Glyph(_state.Theme, target.Icon, 15, new SolidColorBrush(
            selected ? _state.Theme.Primary : _state.Theme.TextDim)));
        var label = Ui.Label(target.Label, SideInset, selected);
        Grid.SetColumn(label, 1);
        line.Children.Add(label);
        var key = Ui.Mono(shortcut, 11.5, "B.TextMute");
        Grid.SetColumn(key, 2);
        line.Children.Add(key);

        var row = new Border
        {
            Child = line,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 7),
            Margin = new Thickness(6, 0),
        };
        if (selected)
        {
            // Aktiver Bereich: fester Hintergrund `B.Surface2`, die übrigen nur beim Überfahren.
            row.Bind(Border.BackgroundProperty, row.GetResourceObservable("B.Surface2"));
        }
        else
        {
            Ui.Hoverable(row, "Transparent", "B.Surface2");
        }
        // A left press switches the view and hides the panel. Handled stops the press from going
        // further.
        row.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            e.Handled = true;
            _state.View = target.View;
            IsVisible = false;
        };
        return row;
    }

    private void ApplyOffset()
    {
        var clamped = Clamp(new Vector(
            _state.Prefs.NavigatorOffsetX + _drag.X, _state.Prefs.NavigatorOffsetY + _drag.Y));
        // X is never positive and is subtracted from the right margin, so X = -100 gives a right
        // margin of 14 + 100 = 114 and moves the card left.
        _card.Margin = new Thickness(0, TopInset + clamped.Y, SideInset - clamped.X, 0);
    }

    private Vector Clamp(Vector o)
    {
        // Falls back to 240 until the card has been measured.
        var height = _card.Bounds.Height > 0 ? _card.Bounds.Height : 240;
        // 28 is twice SideInset. With a width of 800, minX = -540, where the card's left edge sits
        // 14 from the panel edge.
        var minX = -Math.Max(0, Bounds.Width - PanelWidth - 28);
        // With a height of 600 and a card height of 300, maxY = 600 - 300 - 64 - 14 = 222, which
        // leaves a 14 gap at the bottom.
        var maxY = Math.Max(0, Bounds.Height - height - TopInset - SideInset);
        return new Vector(Math.Min(0, Math.Max(minX, o.X)), Math.Min(maxY, Math.Max(0, o.Y)));
    }
}
