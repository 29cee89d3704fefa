/*
 * Factory helpers that build themed controls in code. Colors and fonts are attached as dynamic
 * resource bindings through Brush and Res, so a later theme switch recolors existing controls.
 * Helpers that take an IBrush argument use it as a fixed value instead. Composite helpers such as
 * Segmented, LabeledField and TextButton nest the simpler ones, and OnClick turns a left press
 * into a click for controls that are not buttons.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanbelix.Core.Theme;

namespace WelsaTor.Components;

/// <summary>
/// Die kleinen Bausteine der Ansichten und Sheets, alle an die B.*- und F.*-Ressourcen des Themes
/// gebunden, damit ein Themewechsel sie ohne Neuaufbau umfärbt. Symbolnamen gehen über Icons.Sf.
/// </summary>
public static class Ui
{
    /// <summary>
    /// A DynamicResourceExtension used as a binding makes the property follow later resource
    /// changes instead of copying the current value.
    /// </summary>
    public static IBinding Res(string key) => new DynamicResourceExtension(key);

    private static void Brush(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // "Transparent" is handled as a special key: it sets a fixed transparent brush instead of
        // binding a resource.
        if (key == "Transparent") target.SetValue(property, Brushes.Transparent);
        else target[!property] = Res(key);
    }

    public static bool IsLeftPress(object? sender, PointerPressedEventArgs e) =>
        e.GetCurrentPoint(sender as Visual).Properties.IsLeftButtonPressed;

    /// <summary>
    /// Fires on pointer press, not on release, and only for the left button.
    /// </summary>
    public static void OnClick(Control control, Action action) =>
        control.PointerPressed += (s, e) => { if (IsLeftPress(s, e)) action(); };

    public static TextBlock Label(string text, double size = 14, bool bold = false)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, VerticalAlignment = VerticalAlignment.Center };
        Brush(t, TextBlock.ForegroundProperty, "B.Text");
        return t;
    }

    public static TextBlock Dim(string text, double size = 13)
    {
        // Reuses Label, then rebinds its foreground to B.TextDim.
        var t = Label(text, size);
        Brush(t, TextBlock.ForegroundProperty, "B.TextDim");
        return t;
    }

    public static TextBlock Mono(string text, double size = 12, string brushKey = "B.TextDim")
    {
        var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        Brush(t, TextBlock.ForegroundProperty, brushKey);
        t[!TextBlock.FontFamilyProperty] = Res("F.Mono");
        return t;
    }

    public static TextBlock SectionLabel(string text)
    {
        // Section labels are uppercased, set in the mono font at size 11 in B.TextMute, with extra
        // letter spacing.
        var t = Mono(text.ToUpperInvariant(), 11, "B.TextMute");
        t.LetterSpacing = 0.8;
        return t;
    }

    public static TextBlock IconBrush(string symbol, double size, IBrush brush)
    {
        var t = new TextBlock
        {
            Text = Icons.Sf(symbol), FontSize = size * Icons.SizeFactor, Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        t[!TextBlock.FontFamilyProperty] = Res("F.Icons");
        return t;
    }

    public static TextBlock Icon(string symbol, double size, string brushKey)
    {
        // The transparent brush is only a placeholder until the resource binding replaces it.
        var t = IconBrush(symbol, size, Brushes.Transparent);
        Brush(t, TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    public static TextBlock Glyph(AppTheme theme, string symbol, double size, IBrush? foreground = null) =>
        IconBrush(symbol, size, foreground ?? new SolidColorBrush(theme.TextDim));

    public static StackPanel Stack(double spacing, Orientation orientation = Orientation.Vertical, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing, Orientation = orientation };
        panel.Children.AddRange(children);
        return panel;
    }

    public static Grid Row(string columns, params Control[] children)
    {
        // Parses a column string such as "Auto,*"; child i is placed in column i.
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(columns) };
        for (int i = 0; i < children.Length; i++)
        {
            Grid.SetColumn(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }

    public static Control LabeledField(string label, Control field) =>
        Stack(6, Orientation.Vertical, SectionLabel(label), field);

    public static TextBox Field(string placeholder, string value = "", bool password = false, bool multiline = false, double height = 34)
    {
        var box = new TextBox
        {
            Watermark = placeholder, Text = value, MinHeight = height, AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7),
        };
        // Masks the input with a bullet character only when password is set.
        if (password) box.PasswordChar = '•';
        return box;
    }

    public static Border Card(Control child, double padding)
    {
        var card = new Border { Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
        Brush(card, Border.BackgroundProperty, "B.Surface2");
        Brush(card, Border.BorderBrushProperty, "B.Border");
        return card;
    }

    public static Border Hairline()
    {
        var line = new Border { Height = 1 };
        Brush(line, Border.BackgroundProperty, "B.Border");
        return line;
    }

    public static Border Dot(IBrush brush, double size = 8, bool ring = true)
    {
        var dot = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = brush,
            BorderThickness = new Thickness(ring ? 1 : 0), VerticalAlignment = VerticalAlignment.Center,
        };
        if (ring) Brush(dot, Border.BorderBrushProperty, "B.Border");
        return dot;
    }

    /// <summary>Hintergrund aus <paramref name="normalKey"/>, unter dem Zeiger aus <paramref name="hoverKey"/>.</summary>
    public static void Hoverable(Border border, string normalKey, string hoverKey)
    {
        Brush(border, Border.BackgroundProperty, normalKey);
        border.PointerEntered += (_, _) => Brush(border, Border.BackgroundProperty, hoverKey);
        border.PointerExited += (_, _) => Brush(border, Border.BackgroundProperty, normalKey);
    }

    public static Button PrimaryButton(string label, Action onClick, double minWidth = 0, bool destructive = false)
    {
        var b = new Button
        {
            Content = label, MinWidth = minWidth, Padding = new Thickness(16, 8), CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center, FontWeight = FontWeight.SemiBold,
        };
        Brush(b, Button.BackgroundProperty, destructive ? "B.Danger" : "B.Primary");
        // Destructive buttons use B.Danger with B.Surface text; the others use B.Primary with
        // B.OnPrimary.
        Brush(b, Button.ForegroundProperty, destructive ? "B.Surface" : "B.OnPrimary");
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button GhostButton(string label, Action onClick, bool danger = false, bool fillWidth = false)
    {
        var b = new Button
        {
            Content = label, Padding = new Thickness(14, 8), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            HorizontalAlignment = fillWidth ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center, Background = Brushes.Transparent,
        };
        Brush(b, Button.ForegroundProperty, danger ? "B.Danger" : "B.Text");
        Brush(b, Button.BorderBrushProperty, "B.Border");
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Control TextButton(string label, Action onClick, bool accent = true)
    {
        var t = Label(label, 13);
        Brush(t, TextBlock.ForegroundProperty, accent ? "B.Primary" : "B.TextDim");
        t.Cursor = new Cursor(StandardCursorType.Hand);
        t.HorizontalAlignment = HorizontalAlignment.Left;
        OnClick(t, onClick);
        return t;
    }

    public static CheckBox Check(string label, bool isChecked, Action<bool> onChange)
    {
        var c = new CheckBox { Content = label, IsChecked = isChecked };
        // An indeterminate (null) state reaches the callback as false.
        c.IsCheckedChanged += (_, _) => onChange(c.IsChecked == true);
        return c;
    }

    public static ToggleSwitch Toggle(bool isOn, Action<bool> onChange)
    {
        // Empty on/off contents and MinWidth 0 keep the switch down to its knob.
        var t = new ToggleSwitch { IsChecked = isOn, OnContent = "", OffContent = "", MinWidth = 0 };
        t.IsCheckedChanged += (_, _) => onChange(t.IsChecked == true);
        return t;
    }

    public static Control ProgressBar(double fraction, double height, IBrush tint)
    {
        var track = new Border { Height = height, CornerRadius = new CornerRadius(height / 2), ClipToBounds = true };
        Brush(track, Border.BackgroundProperty, "B.Surface3");
        // Clamping keeps star sizes within 0 to 1. Example: fraction 0.3 gives "0.3*,0.7*", and
        // the fill border sits in column 0.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{Math.Clamp(fraction, 0, 1)}*,{1 - Math.Clamp(fraction, 0, 1)}*") };
        grid.Children.Add(new Border { Background = tint, CornerRadius = new CornerRadius(height / 2) });
        track.Child = grid;
        return track;
    }

    /// <summary>Eine Reihe gleich breiter Knöpfe, der gewählte hervorgehoben.</summary>
    public static Border Segmented<T>(IEnumerable<(T Value, string Label)> options, T selected, Action<T> onChange, double height = 32)
    {
        var row = new UniformGrid { Rows = 1 };
        foreach (var (value, label) in options)
        {
            // The active cell is decided once, at build time; a click calls onChange but does not
            // restyle the row, so callers rebuild it to show the new choice.
            bool active = EqualityComparer<T>.Default.Equals(value, selected);
            var text = Label(label, 13, active);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            var cell = new Border { Child = text, CornerRadius = new CornerRadius(7), Margin = new Thickness(2), Padding = new Thickness(10, 0) };
            // The selected cell is filled with B.Surface; the others stay transparent and show
            // B.Surface3 under the pointer.
            if (active) Brush(cell, Border.BackgroundProperty, "B.Surface");
            else Hoverable(cell, "Transparent", "B.Surface3");
            OnClick(cell, () => onChange(value));
            row.Children.Add(cell);
        }
        var frame = new Border { Child = row, Height = height, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1) };
        Brush(frame, Border.BackgroundProperty, "B.Surface2");
        Brush(frame, Border.BorderBrushProperty, "B.Border");
        return frame;
    }

    /// <summary>Öffnet eine Adresse oder Datei mit dem Programm des Systems.</summary>
    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the path to the system's associated program. Start failures of the
        // two caught kinds are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
