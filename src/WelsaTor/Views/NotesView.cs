/*
 * Builds, in code, the visual tree for one row of the note list: a group header above a note card.
 * Each per-note value is bound by property name to the row's data context, and each colour or font
 * not taken from the note is looked up by theme resource key. The card's layers share one Panel so
 * they overlap, and presses and context requests on the card go to OnNoteRowPressed and
 * OnNoteRowContextRequested. The theme's vertical padding is read once, when the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace WelsaTor.Views;

/// <summary>Note list view; builds the row shown for each note.</summary>
public partial class NotesView : UserControl
{
    /// <summary>Builds one list row: an optional group header followed by the note card.</summary>
    private Control BuildNoteRow()
    {
        // A vertical StackPanel gives no space to a hidden child, so a row without a group header
        // starts directly with the card.
        StackPanel root = new StackPanel();

        // The Auto column fits the dot and the star column gives the header text the remaining
        // width.
        Grid groupHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(14.0, 12.0, 14.0, 5.0)
        };
        // The header shows only when the note's HasGroupHeader is true.
        groupHeader.Bind(Visual.IsVisibleProperty, new Binding("HasGroupHeader"));
        root.Children.Add(groupHeader);

        Border groupDot = new Border
        {
            Width = 7.0,
            Height = 7.0,
            CornerRadius = new CornerRadius(3.5),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A 7 by 7 border with a 3.5 corner radius draws as a circle filled with GroupBrush.
        groupDot.Bind(Border.BackgroundProperty, new Binding("GroupBrush"));
        groupHeader.Children.Add(groupDot);

        TextBlock groupText = new TextBlock
        {
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            FontSize = 12.0,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Column 1 puts the text to the right of the dot.
        Grid.SetColumn(groupText, 1);
        groupText.Bind(TextBlock.TextProperty, new Binding("GroupHeader"));
        // A dynamic resource updates the colour when the theme's B.TextMute changes, without
        // rebuilding the row.
        groupText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("B.TextMute"));
        groupHeader.Children.Add(groupText);

        Border row = new Border();
        row.Classes.Add("noterow");
        // Direct plus Bubble makes the handler run for presses on the border itself and for
        // presses that bubble up from its children.
        row.AddHandler(InputElement.PointerPressedEvent, OnNoteRowPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AddHandler(Control.ContextRequestedEvent, OnNoteRowContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        root.Children.Add(row);

        // Panel stacks its children in the order added, so the selection fill, hover overlay,
        // accent strip and text content are drawn from back to front.
        Panel layers = new Panel();
        row.Child = layers;

        Border selection = new Border
        {
            CornerRadius = new CornerRadius(11.0)
        };
        selection.Bind(Border.BackgroundProperty, new DynamicResourceExtension("B.Surface2"));
        // The selection fill shows only while the note's IsSelected is true.
        selection.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        layers.Children.Add(selection);

        // With opacity 0 this layer draws nothing unless a style for the rowhover class changes
        // it. With hit testing off it never takes pointer input from the row.
        Border hover = new Border
        {
            CornerRadius = new CornerRadius(11.0),
            Opacity = 0.0,
            IsHitTestVisible = false
        };
        hover.Classes.Add("rowhover");
        hover.Bind(Border.BackgroundProperty, new DynamicResourceExtension("B.Surface2"));
        layers.Children.Add(hover);

        // The strip sits inside a border with ClipToBounds and the same 11 corner radius as the
        // selection and hover layers.
        Border accentClip = new Border
        {
            CornerRadius = new CornerRadius(11.0),
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        // The strip is 3 wide, pinned to the left edge, and stretches to the card's height.
        Border accentStrip = new Border
        {
            Width = 3.0,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        accentStrip.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
        accentClip.Child = accentStrip;
        layers.Children.Add(accentClip);

        // The vertical margin is the theme's NavItemPadV plus 3: a pad of 6 gives 9 above and 9
        // below.
        StackPanel content = new StackPanel
        {
            Margin = new Thickness(14.0, _state.Theme.NavItemPadV + 3, 14.0, _state.Theme.NavItemPadV + 3),
            Spacing = 5.0
        };
        layers.Children.Add(content);

        // The title takes the width left after the date column, so a long title ends in an
        // ellipsis and the date is not pushed out.
        Grid titleLine = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        content.Children.Add(titleLine);

        TextBlock title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 15.0,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("B.Text"));
        titleLine.Children.Add(title);

        TextBlock date = new TextBlock
        {
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            FontSize = 11.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(date, 1);
        date.Bind(TextBlock.TextProperty, new Binding("Date"));
        date.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("F.Mono"));
        date.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("B.TextMute"));
        titleLine.Children.Add(date);

        Grid excerptLine = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        content.Children.Add(excerptLine);

        TextBlock glyph = new TextBlock
        {
            FontSize = 15.7,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0.0, 1.0, 7.0, 0.0)
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        // When HasGlyph is false the glyph collapses, its Auto column shrinks to zero, and the
        // excerpt starts at the left edge.
        glyph.Bind(Visual.IsVisibleProperty, new Binding("HasGlyph"));
        glyph.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("F.Icons"));
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("GlyphBrush"));
        glyph.Bind(ToolTip.TipProperty, new Binding("GlyphTip"));
        excerptLine.Children.Add(glyph);

        // The excerpt wraps to at most two lines and trims the overflow with an ellipsis.
        TextBlock excerpt = new TextBlock
        {
            FontSize = 13.5,
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(excerpt, 1);
        excerpt.Bind(TextBlock.TextProperty, new Binding("Excerpt"));
        excerpt.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("B.TextDim"));
        excerptLine.Children.Add(excerpt);

        TextBlock tags = new TextBlock
        {
            FontSize = 11.5
        };
        tags.Bind(TextBlock.TextProperty, new Binding("Tags"));
        tags.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("F.Mono"));
        tags.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("B.TextMute"));
        // The tag line shows only when HasTags is true.
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
        content.Children.Add(tags);

        return root;
    }
}
