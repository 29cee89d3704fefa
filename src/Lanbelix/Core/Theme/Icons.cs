using System.Collections.Generic;

namespace Lanbelix.Core.Theme;

/// <summary>
/// Material Symbols Outlined als Symbolquelle (gebündelt, Asset unter Assets/Fonts).
/// Codepoints aus dem Material-Symbols-Codepointdeck; der Name hinter einer Taste ist so
/// namenstreu wie möglich gewählt (Schloss zu und auf, Stift, Briefumschlag, Schild mit
/// Ausrufezeichen, Uhr mit Umlaufpfeil, Kalender mit Ausrufezeichen, Fragezeichen im Kreis,
/// Wolke mit Schloss, Häkchen im Kreis).
/// </summary>
public static class Icons
{
    // Bedienelement / Aktion
    public const string Help = "\uE887";
    /// <summary>
    /// Same codepoint as the "paperclip" entry in the lookup table; changing one does not change
    /// the other.
    /// </summary>
    public const string Attach = "\uE226";            // attach_file
    public const string Visibility = "\ue8f4";        // visibility
    public const string VisibilityOff = "\ue8f5"; // visibility_off
    public const string Share = "\ue6b8"; // publish
    public const string Delete = "\ue872"; // delete
    public const string Bold = "\ue238";           // format_bold
    public const string Italic = "\ue23f";             // format_italic
    public const string Code = "\ue86f";             // code
    public const string Heading = "\ue264";            // format_size
    public const string Link = "\ue157";               // link
    public const string Quote = "\ue244";  // format_quote
    public const string List = "\ue241"; // format_list_bulleted
    /// <summary>
    /// No Material name is noted here, unlike its neighbours.
    /// </summary>
    public const string Sidebar = "\uF114";
    public const string NoteList = "\ue9bd"; // view_sidebar
    public const string Checkbox = "\ue834";           // check_box
    public const string LightMode = "\ue518"; // light_mode
    public const string DarkMode = "\ue51C";  // dark_mode
    /// <summary>
    /// No Material name is noted here, unlike its neighbours.
    /// </summary>
    public const string FollowCaret = "\ue55C";
    public const string Settings = "\ue8B8";    // settings
    public const string Cloud = "\uE2BD";              // cloud
    public const string CloudDone = "\ue2bf"; // cloud_done
    public const string MoreHoriz = "\ue5d3";        // more_horiz
    public const string Menu = "\ue5d2";         // menu
    public const string StylusNote = "\ue745"; // stylus_note
    public const string Terminal = "\ueb8e";    // terminal
    public const string Focus = "\uE3B4";              // filter_center_focus

    // Fensterrahmen
    public const string WindowMinimize = "\ue931";       // remove
    /// <summary>
    /// One frame for maximise, while restore uses two offset frames.
    /// </summary>
    public const string WindowMaximize = "\ue3c6";       // web_asset = 1 Rahmen
    public const string WindowRestore = "\ue3e0";        // tab_unselected = 2 versetzte Rahmen
    /// <summary>
    /// Same codepoint as the "xmark" entry in the lookup table.
    /// </summary>
    public const string WindowClose = "\ue5cd";

    /// <summary>Materials Glyphen sind dünner als SF Symbols; 1.34× Schriftgröße gleicht
    /// das visuell aus, ohne die Symbol-Zelle (Layoutwerte) zu verändern.</summary>
    public const double SizeFactor = 1.34;

    /// <summary>Interner SF-Namensschlüssel → Material-Codepoint.</summary>
    public static string Sf(string name) => BySymbol.GetValueOrDefault(name, Help);

    /// <summary>
    /// Keys are matched exactly and case-sensitively; an unknown name falls back to the Help glyph,
    /// so a typo shows a question mark rather than throwing. Several keys share a glyph, such as
    /// the filled and outline variants of lock, cloud and checkbox.
    /// </summary>
    private static readonly Dictionary<string, string> BySymbol = new()
    {
        ["checkmark"] = "\uE5CA",
        ["checkmark.circle.fill"] = "\uE86C", ["checkmark.square"] = Checkbox, ["checkmark.square.fill"] = Checkbox,
        ["checklist"] = "\uE6B1",
        ["heart.fill"] = "\uE87D", ["arrow.up.right.square"] = "\uE89E", ["plus"] = "\uE145",
        ["plus.circle.fill"] = "\uE147", ["cloud"] = Cloud, ["cloud.fill"] = Cloud,
        ["arrow.triangle.2.circlepath"] = "\uE627", ["trash"] = Delete, ["lock"] = "\uE897", ["lock.fill"] = "\uE897",
        ["lock.open"] = "\uE898", ["lock.trianglebadge.exclamationmark"] = "\uE897", ["ellipsis.circle"] = MoreHoriz,
        ["ellipsis"] = MoreHoriz, ["rectangle.portrait.and.arrow.right"] = "\uE9BA", ["magnifyingglass"] = "\uE8B6",
        ["chevron.up.chevron.down"] = "\uE5D7", ["calendar"] = "\uEBCC", ["calendar.day.timeline.left"] = "\uE616",
        ["chevron.down"] = "\uE5CF", ["chevron.right"] = "\uE5CC", ["clock"] = "\uE8B5", ["paperclip"] = "\uE226",
        ["internaldrive"] = "\uE1DB", ["repeat"] = "\uE040", ["eye"] = Visibility, ["eye.slash"] = VisibilityOff,
        ["person.text.rectangle"] = "\uE853", ["envelope"] = "\uE158", ["xmark"] = "\uE5CD", ["xmark.circle.fill"] = "\uE5C9",
        ["doc.text"] = "\uE873", ["doc.on.doc"] = "\uE14D", ["square.and.arrow.up"] = Share, ["folder"] = "\uE2C7",
        ["slider.horizontal.3"] = "\uE429", ["pencil"] = "\uE3C9", ["chevron.left"] = "\uE5CB",
        ["chevron.up"] = "\uE5CE", ["link"] = Link, ["arrow.clockwise"] = "\uE5D5", ["arrow.up"] = "\uE5D8",
        ["house"] = "\uE88A", ["lock.shield"] = "\uE32A", ["key"] = "\uE0DA", ["person"] = "\uE7FD",
        ["star"] = "\uE83A", ["star.fill"] = "\uE838", ["wand.and.stars"] = "\uE663",
        ["wand.and.stars.inverse"] = "\uE663", ["exclamationmark.shield"] = "\uE002",
        ["clock.arrow.circlepath"] = "\uE889", ["calendar.badge.exclamationmark"] = "\uE615",
        ["questionmark.circle"] = "\uE8FD", ["lock.icloud"] = "\uE63F",
        ["checkmark.circle"] = "\ue86c", // checkmark_circle
        ["safari"] = "\ue80b",  // safari
        ["tablecells"] = "\ue265",   // table_view
        ["square.and.arrow.down"] = "\ue2c4",  // file_save
        ["minus"] = "\ue15b",    // remove
    };
}
