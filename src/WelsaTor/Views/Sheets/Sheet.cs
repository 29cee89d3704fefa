using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanbelix.Core;
using Path = System.IO.Path;

namespace WelsaTor.Views.Sheets;

/// <summary>
/// Base for modal dialogs ("Sheets"): an owned, non-resizable window with a
/// header, a scrollable body and a footer.
/// </summary>
public class Sheet : Window
{
    private readonly StackPanel _body;
    private readonly StackPanel _footerLeft;
    private readonly StackPanel _footerRight;
    private readonly Border _headerDot;
    private Button? _primary;

    public bool Saved { get; protected set; }

    public bool DeleteRequested { get; protected set; }

    protected void SetHeaderDot(IBrush color)
    {
        _headerDot.Background = color;
        _headerDot.IsVisible = true;
    }

    /// <summary>Enables or disables the primary footer button.</summary>
    protected void SetPrimaryEnabled(bool enabled)
    {
        if (_primary == null)
        {
            return;
        }
        _primary.IsEnabled = enabled;
    }

    protected void Add(Control control) => _body.Children.Add(control);

    /// <summary>Removes all controls from the body. Sheets rebuild their body around the same field
    /// instances, so every panel and border below is emptied too and those fields can be placed again.</summary>
    protected void ClearBody()
    {
        var below = _body.GetLogicalDescendants().ToList();
        foreach (var panel in below.OfType<Panel>()) panel.Children.Clear();
        foreach (var border in below.OfType<Decorator>()) border.Child = null;
        _body.Children.Clear();
    }

    /// <summary>onSave returns false to keep the sheet open; onDelete, when given, adds a leading
    /// Löschen button.</summary>
    protected void Footer(string primaryLabel, Func<bool> onSave, Action? onDelete = null, string cancelTitle = "", bool showCancel = true,
                          bool primaryEnabled = true, bool primaryDestructive = false)
    {
        // Footer may be called again on the same sheet — clear both sides before adding.
        _footerLeft.Children.Clear();
        _footerRight.Children.Clear();
        if (onDelete != null)
        {
            _footerLeft.Children.Add(Ui.GhostButton(Tr.L("Löschen", "Delete"), onDelete, danger: true));
        }
        if (showCancel)
        {
            // An empty cancelTitle means the localized default "Cancel". Cancel closes without
            // touching Saved.
            var cancel = Ui.GhostButton(cancelTitle.Length > 0 ? cancelTitle : Tr.L("Abbrechen", "Cancel"), Close);
            // IsCancel lets the platform route Escape to this button as well as the KeyDown
            // handler below.
            cancel.IsCancel = true;
            _footerRight.Children.Add(cancel);
        }
        _primary = Ui.PrimaryButton(primaryLabel, () =>
        {
            if (onSave())
            {
                Saved = true;
                Close();
            }
        }, minWidth: 120, destructive: primaryDestructive);
        _primary.IsEnabled = primaryEnabled;
        // IsDefault makes Enter trigger the primary button, which is the only way Enter confirms a
        // sheet without Cancel.
        _primary.IsDefault = true;
        _footerRight.Children.Add(_primary);
    }

    /// <summary>Swaps the primary button for a disabled one showing a spinner and the given label.</summary>
    protected void FooterBusy(string label)
    {
        // Passing () => false means clicking the busy button could never close the sheet even if
        // it were re-enabled.
        Footer(label, () => false);
        if (_primary != null)
        {
            _primary.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new LanbelixSpinner(diameter: 18),
                    new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
                },
            };
        }
        // This runs after Content is replaced, since Footer has just created a new _primary that
        // starts enabled.
        SetPrimaryEnabled(false);
    }

    /// <summary>The red error text of a form sheet — hidden until <see cref="ShowError"/> gives it a message.</summary>
    protected static TextBlock ErrorLabel()
    {
        var label = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.Danger");
        return label;
    }

    protected static void ShowError(TextBlock label, string message = "")
    {
        label.Text = message;
        // An empty message hides the label, so ShowError(label, "") clears a shown error.
        label.IsVisible = message.Length > 0;
    }

    // Focus the first visible, enabled text box unless a text box already has focus.
    private void FocusFirstField()
    {
        // Posting at Input priority defers the lookup until after the window has opened and laid
        // out its visual tree; an immediate search could find no text boxes yet.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A text box that already has focus, such as one focused by a subclass, keeps it.
            if (FocusManager?.GetFocusedElement() is TextBox)
            {
                return;
            }
            var target = this.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(t => t.IsEffectivelyVisible && t.IsEnabled && t.Focusable);
            target?.Focus();
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    protected Sheet(string title, double width, double height = 0, Action<Window>? built = null)
    {
        Width = width;
        // A height of zero or less means no fixed height: the window grows to fit its content, and
        // the body scrolls only when a fixed height is given.
        if (height > 0)
        {
            Height = height;
        }
        else
        {
            SizeToContent = SizeToContent.Height;
        }
        CanResize = false;
        ShowInTaskbar = false;
        SystemDecorations = SystemDecorations.BorderOnly;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("B.Surface");

        TextBlock titleText;
        _body = new StackPanel { Spacing = 12, Margin = new Thickness(18, 14) };
        _footerLeft = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _footerRight = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

        // Rows are header, body and footer; only the body row takes the remaining space, so header
        // and footer keep their natural height.
        var panel = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*,Auto") };

        // Header
        var header = new Grid { Margin = new Thickness(18, 16) };
        header.ColumnDefinitions = ColumnDefinitions.Parse("*,Auto");
        header.Children.Add(new WrapPanel
        {
            Children =
            {
                (titleText = new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }),
                (_headerDot = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), IsVisible = false, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }),
            },
        });
        panel.Children.Add(header);

        // This separator shares row 0 with the header and sits at its bottom edge; the second one
        // sits at the top of the footer row.
        panel.Children.Add(new Border { [!Border.BackgroundProperty] = new DynamicResourceExtension("B.Separator"), Height = 1, VerticalAlignment = VerticalAlignment.Bottom, IsVisible = true });

        // Body
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _body,
        };
        scroll[Grid.RowProperty] = 1;
        panel.Children.Add(scroll);

        panel.Children.Add(new Border { [!Border.BackgroundProperty] = new DynamicResourceExtension("B.Separator"), Height = 1, VerticalAlignment = VerticalAlignment.Top, IsVisible = true, [Grid.RowProperty] = 2 });

        // Footer
        var footer = new Grid { Margin = new Thickness(18, 14), ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), };
        footer[Grid.RowProperty] = 2;
        footer.Children.Add(_footerLeft);
        Grid.SetColumn(_footerRight, 1);
        footer.Children.Add(_footerRight);
        panel.Children.Add(footer);

        Content = panel;
        // The built callback runs after Content is set, so it can reach the finished layout before
        // the subclass constructor adds body controls.
        built?.Invoke(this);

        Opened += (_, _) => FocusFirstField();
        KeyDown += (_, e) =>
        {
            // Escape dismisses the sheet.
            if (e.Key == Key.Escape)
            {
                // Escape closes without setting Saved, so callers read it as a cancel.
                Close();
            }
        };
    }
}

/// <summary>Yes/no confirmation, e.g. note deletion.</summary>
public sealed class ConfirmSheet : Sheet
{
    private CheckBox? _dontAsk;

    /// <summary>True when the "Don't ask again" box is offered and ticked.</summary>
    public bool DontAskAgain => _dontAsk?.IsChecked == true;

    private ConfirmSheet(string title, string message, string confirmLabel, bool offerDontAsk) : base(title, 460)
    {
        var text = new TextBlock { Text = message, FontSize = 15, TextWrapping = TextWrapping.Wrap };
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim");
        Add(text);
        if (offerDontAsk)
        {
            // The check box is created only when the opt-out is offered; otherwise DontAskAgain
            // stays false.
            _dontAsk = Ui.Check(Tr.L("Nicht mehr fragen", "Don't ask again"), false, _ => { });
            Add(_dontAsk);
        }
        Footer(confirmLabel, () => true);
    }

    public static async Task<bool> Ask(Window owner, string title, string message, string? confirmLabel = null)
    {
        var sheet = new ConfirmSheet(title, message, confirmLabel ?? Tr.L("Löschen", "Delete"), false);
        await sheet.ShowDialog(owner);
        // Saved is true only when the confirm button was pressed; Cancel, Escape and closing the
        // window all return false.
        return sheet.Saved;
    }

    /// <summary>A confirmation that also offers a "Don't ask again" box.</summary>
    public static async Task<(bool Confirmed, bool DontAskAgain)> AskWithOptOut(Window owner, string title, string message, string? confirmLabel = null)
    {
        var sheet = new ConfirmSheet(title, message, confirmLabel ?? Tr.L("Löschen", "Delete"), true);
        await sheet.ShowDialog(owner);
        return (sheet.Saved, sheet.DontAskAgain);
    }
}

/// <summary>Simple informational dialog with a single OK button.</summary>
public sealed class MessageSheet : Sheet
{
    private MessageSheet(string title, string message) : base(title, 480)
    {
        var text = new TextBlock { Text = message, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim");
        Add(text);
        // No Cancel button — Enter confirms through the OK button being IsDefault.
        Footer("OK", () => true, showCancel: false);
    }

    public static async Task Show(Window owner, string title, string message)
    {
        var sheet = new MessageSheet(title, message);
        await sheet.ShowDialog(owner);
    }
}
