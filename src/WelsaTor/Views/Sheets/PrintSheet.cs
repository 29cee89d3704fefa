/*
 * Lets the user pick print options, writes the note as a PDF to a chosen path and opens it. The
 * body and footer are always built by Rebuild from the shared options object and the stored error,
 * and every option change calls Rebuild again. Run is started from the footer button; on success
 * it closes the dialog, and on failure it stores the message and rebuilds so the error shows below
 * the options.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;

namespace WelsaTor.Views.Sheets;

/// <summary>
/// Print dialog for notes.
///
/// The dialog collects the content, paper and orientation options, renders the note to a PDF with
/// <see cref="MarkdownPrint"/> and then asks the operating system to open that file; printing itself
/// happens in the native viewer.
/// </summary>
public sealed class PrintSheet : Sheet
{
    private readonly AppState _state;
    private readonly Note _note;
    private readonly Palette _palette;
    /// <summary>
    /// Shared across rebuilds: each segmented control reads its current value from here and writes
    /// its new choice back before rebuilding.
    /// </summary>
    private readonly MarkdownPrint.Options _options = new();
    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// Empty means no error. Only Run's catch sets it and nothing clears it, so once set it stays
    /// visible through later rebuilds.
    /// </summary>
    private string _error = "";

    private PrintSheet(AppState state, Note note, Palette palette) : base(Tr.L("Drucken", "Print"), width: 550)
    {
        _state = state;
        _note = note;
        _palette = palette;
        Add(_body);
        Rebuild();
    }

    public static async Task Open(Window owner, AppState state, Note note, Palette palette)
    {
        var sheet = new PrintSheet(state, note, palette);
        await sheet.ShowDialog(owner);
    }

    private void Rebuild()
    {
        // Rebuild is the only place the body is made, so each option change redraws every control
        // with the updated choice selected.
        _body.Children.Clear();
        _body.Children.Add(Ui.LabeledField(Tr.L("Inhalt", "Content"), Ui.Segmented([
            (false, Tr.L("Vorschau", "Preview")),
            (true, Tr.L("Markdown-Quelltext", "Markdown source")),
        ], _options.RenderSource, v => { _options.RenderSource = v; Rebuild(); })));

        // Paper is matched back by name: "A4" gives A4, and any other value gives Letter.
        _body.Children.Add(Ui.LabeledField(Tr.L("Papier", "Paper"), Ui.Segmented([
            (MarkdownPrint.Paper.A4.Name, "A4"),
            (MarkdownPrint.Paper.Letter.Name, "US Letter"),
        ], _options.Paper.Name, v => { _options.Paper = v == "A4" ? MarkdownPrint.Paper.A4 : MarkdownPrint.Paper.Letter; Rebuild(); })));

        _body.Children.Add(Ui.LabeledField(Tr.L("Ausrichtung", "Orientation"), Ui.Segmented([
            (false, Tr.L("Hochformat", "Portrait")),
            (true, Tr.L("Querformat", "Landscape")),
        ], _options.Landscape, v => { _options.Landscape = v; Rebuild(); })));

        _body.Children.Add(new TextBlock
        {
            Text = Tr.L("Lanbelix legt eine PDF-Datei an und öffnet sie — gedruckt wird dann aus dem Anzeigeprogramm, das auch den Druckerdialog stellt.",
                         "Lanbelix writes a PDF and opens it — printing then happens from the viewer, which also provides the printer dialog."),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextMute"),
        });

        if (_error.Length > 0)
        {
            var error = ErrorLabel();
            ShowError(error, _error);
            _body.Children.Add(error);
        }

        // The callback returns false so the base footer neither sets Saved nor closes. Run is not
        // awaited and handles both itself; each rebuild replaces the previous footer.
        Footer(Tr.L("PDF anlegen …", "Create PDF …"), () => { _ = Run(); return false; });
    }

    private async Task Run()
    {
        // A title of only spaces trims to empty and falls back to the localized "Untitled" for
        // both the file name and the PDF title.
        var title = _note.Title.Trim().Length > 0 ? _note.Title.Trim() : Tr.L("Ohne Titel", "Untitled");
        var destination = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Tr.L("PDF sichern", "Save PDF"),
            SuggestedFileName = DataExport.SafeName(title) + ".pdf",
            DefaultExtension = "pdf",
        });
        var path = destination?.TryGetLocalPath();
        // A cancelled picker or a location with no local path returns here, before FooterBusy, so
        // the footer stays usable.
        if (path == null)
        {
            return;
        }

        // Disables the primary button while the PDF is written; on failure, Rebuild restores a
        // normal footer.
        FooterBusy(Tr.L("Setze …", "Laying out …"));
        try
        {
            var pages = MarkdownPrint.WritePdf(path, title, _note.Body, MarkdownPrint.PaperPalette(_palette), _options);
            Ui.OpenUrl(path);
            // Saved is set before the message is shown; the sheet closes only after that message
            // is dismissed.
            Saved = true;
            await MessageSheet.Show(this, Tr.L("Drucken", "Print"),
                Tr.L($"{pages} Seiten geschrieben. Die Datei ist offen — drucken kannst du dort.",
                     $"{pages} pages written. The file is open — print it from there."));
            Close();
        }
        catch (Exception error)
        {
            _error = Tr.L("Drucken fehlgeschlagen: " + error.Message, "Printing failed: " + error.Message);
            Rebuild();
        }
    }
}
