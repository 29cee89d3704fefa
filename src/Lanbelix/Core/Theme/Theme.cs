/*
 * Builds the app's colour, density and font settings and pushes them into Avalonia's application
 * resources. SelectableFonts turns persisted font keys into bundled font families and menu labels.
 * AppTheme fixes its surface and text colours once in the constructor, based on accent and
 * appearance. Derived colours such as Primary, OnPrimary and the status tones are recomputed on
 * each access. Apply writes all of these as brushes or colours under resource keys that controls
 * look up dynamically, so calling it again with a new AppTheme restyles the running app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using System;

namespace Lanbelix.Core.Theme;

/// <summary>
/// Bekannte Schriften, auswählbar über die Einstellungen, Keys stabil für die Persistenz.
/// Die Familien zeigen auf gebündelte Schnitte unter Assets/Fonts; „Standard“ lässt die
/// Lese-Schrift ungesetzt.
/// </summary>
public static class SelectableFonts
{
    /// <summary>
    /// The keys are the stored values, so they must stay unchanged. The first entry is the fallback
    /// label for unknown keys and has no font family of its own.
    /// </summary>
    public static readonly (string Key, string Label)[] Reading =
    {
        ("standard", "Standard"),
        ("inter", "Inter"),
        ("atkinson", "Atkinson Hyperlegible"),
    };

    /// <summary>
    /// The first entry matches EditorFamily's default, so an unknown key shows the same label and
    /// font.
    /// </summary>
    public static readonly (string Key, string Label)[] Editor =
    {
        ("jetbrains", "JetBrains Mono"),
        ("firacode", "Fira Code"),
        ("ibmplex", "IBM Plex Mono"),
    };

    /// <summary>
    /// Resource URI prefix. The family name after '#' selects a font inside the bundled Fonts
    /// folder.
    /// </summary>
    private const string Base = "avares://WelsaTor/Assets/Fonts#";

    /// <summary>
    /// "standard" and any unknown key return null, which leaves the reading font unset.
    /// </summary>
    public static FontFamily? ReadingFamily(string key) => key switch
    {
        "inter" => new FontFamily($"{Base}Inter"),
        "atkinson" => new FontFamily($"{Base}Atkinson Hyperlegible"),
        _ => null,
    };

    /// <summary>
    /// Any key other than firacode or ibmplex, including an empty or stale one, falls back to
    /// JetBrains Mono.
    /// </summary>
    public static FontFamily EditorFamily(string key) => key switch
    {
        "firacode" => new FontFamily($"{Base}Fira Code"),
        "ibmplex" => new FontFamily($"{Base}IBM Plex Mono"),
        _ => new FontFamily($"{Base}JetBrains Mono"),
    };

    /// <summary>
    /// Linear scan over the three entries. For example, "inter" gives "Inter", while "foo" falls
    /// through to "Standard".
    /// </summary>
    public static string ReadingLabel(string key)
    {
        foreach (var (k, label) in Reading)
            if (k == key) return label;
        return Reading[0].Label;
    }

    public static string EditorLabel(string key)
    {
        foreach (var (k, label) in Editor)
            if (k == key) return label;
        return Editor[0].Label;
    }
}

/// <summary>
/// Lanbelix-Theme aus Erscheinungsbild/Farbe/Dichte. Bleibt bewusst nicht an die
/// OS-Akzentfarbe gebunden; nur die Sonderfarbe „System" kann sie übernehmen.
/// Die gebündelte Material Symbols Outlined liegt unter Assets/Fonts.
/// </summary>
public sealed class AppTheme
{
    public Appearance Appearance { get; }
    public Accent Accent { get; }

    /// <summary>Steht im Farbschema Nord.</summary>
    public bool IsNord => Accent == Accent.Nord;
    /// <summary>
    /// Only Kompakt is checked below; every other density gets the roomier sizes.
    /// </summary>
    public Density Density { get; }

    /// <summary>System-Akzentfarbe (AccentColor1) — Fallback, wenn kein Lanbelix-Theme greift.</summary>
    public static Color SystemAccent =>
        Application.Current?.PlatformSettings?.GetColorValues().AccentColor1 ?? Hex("0078d7");

    // Markenfarbe der Lanbelix-Akzentfarbe.
    public const string BrandHex = "ff2d78";

    /// <summary>
    /// Nord palette steps, combined in the constructor into surfaces and text for the dark and
    /// light variants.
    /// </summary>
    private const string Nord0 = "2e3440", Nord1 = "3b4252", Nord2 = "434c5e", Nord3 = "4c566a";
    private const string Nord4 = "d8dee9", Nord5 = "e5e9f0", Nord6 = "eceff4";
    private const string NordFrost = "88c0d0", NordFrostDeep = "506b8d";
    private const string NordMutedDark = "b5bcc9";

    /// <summary>
    /// Lanbelix always uses the brand hex. Nord switches between two frost tones by IsDark. Every
    /// other accent reads the live OS accent on each access, so Primary can change between calls.
    /// </summary>
    public Color Primary => Accent switch
    {
        Accent.Lanbelix => Hex(BrandHex),
        Accent.Nord => IsDark ? Hex(NordFrost) : Hex(NordFrostDeep),
        _ => SystemAccent,
    };

    /// <summary> Farbe auf den Primary-Farben, Schwarz oder Weiss </summary>
    public Color OnPrimary => IsNord
        ? IsDark ? Hex(Nord0) : Hex("ffffff")
        : Luminance(Primary) > 0.3
            ? Hex("000000")
            : Hex("ffffff");

    /// <summary>
    /// Editor text has its own resource key but currently shares the general text colour.
    /// </summary>
    public Color EditorText => Text;

    /// <summary>
    /// Hex(Color, opacity) replaces the alpha, so the thumb is the text colour at 40% opacity in
    /// dark mode and 50% in light mode.
    /// </summary>
    public Color ScrollThumb => Hex(Text, IsDark ? 0.4 : 0.5);
    public Color ScrollThumbHover => Hex(Text, IsDark ? 0.62 : 0.72);

    /// <summary>
    /// Strips a leading '#' and lowercases; the hex digits parse the same in either case.
    /// </summary>
    public Color BrandColor(string hex) => Hex(hex.TrimStart('#').ToLowerInvariant());

    /// <summary>
    /// Every constructor branch assigns all eleven of these fields; nothing else writes them.
    /// </summary>
    public Color Bg, Canvas, Surface, Surface2, Surface3;
    public Color Border, BorderSoft;
    public Color Text, TextDim, TextMute, CodeBg;

    public bool IsDark => Appearance == Appearance.Dark;
    public Color Danger => IsDark ? Hex("FF99A4") : Hex("C42B1C");
    public Color Caution => IsDark ? Hex("ffb020") : Hex("8a5300");
    public Color Success => IsDark ? Hex("6ccb5f") : Hex("0f7b0f");
    public Color Info => IsDark ? Hex("60cdff") : Hex("0f6cbd");

    /// <summary>
    /// Any tone other than Danger, Caution or Info is shown as Success.
    /// </summary>
    public Color ToneColor(PasswordHealth.Tone t) => t switch
    {
        PasswordHealth.Tone.Danger => Danger,
        PasswordHealth.Tone.Caution => Caution,
        PasswordHealth.Tone.Info => Info,
        _ => Success,
    };

    /// <summary>
    /// Only Hoch and Mittel get warning colours; every other priority uses the muted text colour.
    /// </summary>
    public Color PriorityColor(Priority p) => p switch
    {
        Priority.Hoch => Danger,
        Priority.Mittel => Caution,
        _ => TextMute,
    };

    // Dichtevarianten
    public double NavItemPadV => Density == Density.Kompakt ? 8 : 10;
    /// <summary>
    /// Kompakt trims 4 units of vertical padding here and 6 of row height on the next line.
    /// </summary>
    public double TodoPadV => Density == Density.Kompakt ? 11 : 15;
    public double RowHeight => Density == Density.Kompakt ? 34 : 40;

    public AppTheme(Appearance appearance, Accent accent, Density density)
    {
        Appearance = appearance;
        Accent = accent;
        Density = density;
        // Nord is checked before appearance, so it has its own light and dark palettes. Every
        // other accent shares the neutral palettes below.
        if (accent == Accent.Nord)
        {
            if (appearance == Appearance.Dark)
            {
                Bg = Hex(Nord1);
                Canvas = Hex(Nord0);
                Surface = Hex(Nord1);
                Surface2 = Hex(Nord2);
                Surface3 = Hex(Nord3);
                Border = Hex(Nord3);
                BorderSoft = Hex(Nord2);
                Text = Hex(Nord6);
                TextDim = Hex(Nord4);
                TextMute = Hex(NordMutedDark);
                CodeBg = Hex(Nord0);
            }
            else
            {
                Bg = Hex(Nord5);
                Canvas = Hex(Nord6);
                Surface = Hex(Nord6);
                Surface2 = Hex(Nord5);
                Surface3 = Hex(Nord4);
                Border = Hex(Nord4);
                BorderSoft = Hex(Nord5);
                Text = Hex(Nord0);
                TextDim = Hex(Nord1);
                TextMute = Hex(Nord3);
                CodeBg = Hex(Nord5);
            }
        }
        else if (appearance == Appearance.Light)
        {
            Bg = Hex("f2f2f2");              // Hintergrund 
            Canvas = Hex("ffffff");          // Hervorgehoben
            Surface = Hex("ffffff");         // Leisten
            Surface2 = Hex("f2f2f2");        // Flächen
            Surface3 = Hex("e6e6e6");        // Erhöht
            Border = Hex("d6d6d6");          // Rahmen
            BorderSoft = Hex("e6e6e6");      // Weicher Rahmen
            Text = Hex("000000");             // Text 100 %
            TextDim = Hex("000000", opacity: 0.8);        // Text gedämpft
            TextMute = Hex("000000", opacity: 0.6);       // Text unscheinbar
            CodeBg = Hex("f2f2f2");          // Code
        }
        else // dunkel (Akzent egal)
        {
            Bg = Hex("1f1f1f");
            Canvas = Hex("171717");
            Surface = Hex("1f1f1f");
            Surface2 = Hex("2b2b2b");
            Surface3 = Hex("333333");
            Border = Hex("333333");
            BorderSoft = Hex("2b2b2b");
            Text = Hex("ffffff");
            TextDim = Hex("ffffff", opacity: 0.8);
            TextMute = Hex("ffffff", opacity: 0.6);
            CodeBg = Hex("171717");
        }
    }

    /// <summary>
    /// Fenster-Hintergrund in der Canvas-Farbe, neu gebaut bei jedem Aufruf.
    /// </summary>
    public Control WindowBackground() => new Border
    {
        Background = new SolidColorBrush(Canvas),
    };

    /// <summary>
    /// Opacity is clamped to 0..1 before scaling. For example, 0.5 gives round(127.5) = 128 as
    /// alpha, and the RGB channels are kept.
    /// </summary>
    public static Color Hex(Color c, double opacity) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), c.R, c.G, c.B);

    /// <summary>
    /// Input shorter than six characters after trimming '#', or with non-hex digits, returns Gray
    /// instead of throwing. Only the first six characters are read, so extra characters are
    /// ignored. For example, "#336699" gives R=0x33, G=0x66, B=0x99 with alpha round(opacity*255).
    /// </summary>
    public static Color Hex(string hex, double opacity = 1)
    {
        var s = hex.TrimStart('#');
        if (s.Length < 6) return Colors.Gray;
        try
        {
            var r = Convert.ToByte(s.Substring(0, 2), 16);
            var g = Convert.ToByte(s.Substring(2, 2), 16);
            var b = Convert.ToByte(s.Substring(4, 2), 16);
            return Color.FromArgb((byte)Math.Round(opacity * 255), r, g, b);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException) { return Colors.Gray; }
    }

    public static IBrush Brush(string hex) => new SolidColorBrush(Hex(hex));

    #region Berechnungen
    /// <summary>
    /// Relative luminance: each channel is scaled to 0..1, linearized (small values divided by
    /// 12.92, others raised to 2.4), then weighted. Pure red (255,0,0) gives 0.2126, so OnPrimary
    /// picks white for it; white gives 1.0 and gets black.
    /// </summary>
    private static double Luminance(Color c)
    {
        double Ch(byte v) { var s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }

    /// <summary>
    /// A positive factor moves each channel toward 255 and a negative one toward 0; alpha is kept.
    /// For example, v=100 with 0.2 gives 100+155*0.2=131, and with -0.2 gives 80.
    /// </summary>
    private static Color Shade(Color c, double factor)
    {
        byte Mix(byte v, double f) => (byte)Math.Clamp(f >= 0 ? v + (255 - v) * f : v * (1 + f), 0, 255);
        return Color.FromArgb(c.A, Mix(c.R, factor), Mix(c.G, factor), Mix(c.B, factor));
    }
    #endregion

    /// <summary>Legt das Theme als Ressourcen in die Anwendung und schaltet die Variante um.</summary>
    public void Apply()
    {
        // Schlüssel B.* werden als DynamicResource in den XAML-Bausteinen gelesen.
        var app = Application.Current;
        // Without a running Application there is no resource dictionary to write, so nothing is
        // applied.
        if (app == null) return;
        app.RequestedThemeVariant = Appearance == Appearance.Dark ? ThemeVariant.Dark : ThemeVariant.Light;

        // Each call stores a new brush and replaces the old entry, so DynamicResource users pick
        // up the new colour.
        void Set(string key, Color c)
        {
            app.Resources[key] = new SolidColorBrush(c);
        }

        Set("B.Bg", Bg); Set("B.Canvas", Canvas); Set("B.Surface", Surface); Set("B.Surface2", Surface2); Set("B.Surface3", Surface3);
        Set("B.Border", Border); Set("B.BorderSoft", BorderSoft);
        Set("B.Text", Text); Set("B.TextDim", TextDim); Set("B.TextMute", TextMute);
        Set("B.CodeBg", CodeBg); Set("B.EditorText", EditorText);
        Set("B.Primary", Primary); Set("B.Danger", Danger); Set("B.Caution", Caution); Set("B.Success", Success); Set("B.Info", Info);
        // Soft caution and accent tints reuse the base colours through brush opacity (12% and 15%)
        // instead of separate colours.
        app.Resources["B.CautionSoft"] = new SolidColorBrush(Caution, 0.12);
        Set("B.OnPrimary", OnPrimary);
        app.Resources["B.AccentSoft"] = new SolidColorBrush(Primary, 0.15);
        // Schmale Scrollleisten ohne Pfeiltasten und ohne Spurfläche.
        app.Resources["ScrollBarSize"] = 8.0;
        app.Resources["ScrollBarExpandedSize"] = 8.0;
        // Zero-size arrow buttons together with 8.0 bar sizes give thin arrowless bars. The values
        // are doubles, not brushes, so they bypass Set.
        app.Resources["ScrollBarButtonHeight"] = 0.0;
        app.Resources["ScrollBarButtonWidth"] = 0.0;
        Set("ScrollBarBackground", Colors.Transparent);
        Set("ScrollBarBackgroundPointerOver", Colors.Transparent);
        Set("ScrollBarBackgroundDisabled", Colors.Transparent);
        Set("ScrollBarBorderBrush", Colors.Transparent);
        Set("ScrollBarBorderBrushPointerOver", Colors.Transparent);
        Set("ScrollBarTrackFill", Colors.Transparent);
        Set("ScrollBarTrackFillPointerOver", Colors.Transparent);
        Set("ScrollBarTrackStroke", Colors.Transparent);
        Set("ScrollBarTrackStrokePointerOver", Colors.Transparent);

        // Stored as a plain Color, unlike its neighbours, which Set wraps in brushes.
        app.Resources["ScrollBarThumbBackgroundColor"] = ScrollThumb;
        Set("ScrollBarThumbFillPointerOver", ScrollThumbHover);
        Set("ScrollBarThumbFillPressed", Primary);
        Set("ScrollBarThumbFillDisabled", Colors.Transparent);
        Set("ScrollBarButtonArrowForeground", TextMute);
        Set("ScrollBarButtonArrowForegroundPointerOver", Text);
        Set("ScrollBarButtonBackground", Colors.Transparent);
        Set("ScrollBarButtonBackgroundPointerOver", Colors.Transparent);
        Set("ScrollBarButtonBackgroundPressed", Colors.Transparent);
        // AccentColor muß set werden. macOS, Windows, Android.
        var accent = Primary;
        // Overwrites the platform accent, so built-in controls use the Lanbelix primary colour.
        app.Resources["SystemAccentColor"] = accent;
        // Three lighter and three darker steps of the accent, at ±0.2, ±0.4 and ±0.6, all via
        // Shade. They are stored as Color values, not brushes.
        app.Resources[$"SystemAccentColorLight1"] = Shade(accent, 0.2);
        app.Resources[$"SystemAccentColorLight2"] = Shade(accent, 0.4);
        app.Resources[$"SystemAccentColorLight3"] = Shade(accent, 0.6);
        app.Resources[$"SystemAccentColorDark1"] = Shade(accent, -0.2);
        app.Resources[$"SystemAccentColorDark2"] = Shade(accent, -0.4);
        app.Resources[$"SystemAccentColorDark3"] = Shade(accent, -0.6);

        // Schriften: gebündelte Mono-Schrift für Code-Stellen und die Symbolschrift.
        app.Resources["F.Mono"] = new FontFamily("avares://WelsaTor/Assets/Fonts#JetBrains Mono");
        // Icon glyphs from Icons only render correctly when controls use this family.
        app.Resources["F.Icons"] = new FontFamily("avares://WelsaTor/Assets/Fonts#Material Symbols Outlined");
    }
}
