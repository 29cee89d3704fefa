/*
 * Three modal sheets built on Sheet. AiEditSheet sends an instruction together with a source text
 * to AppState.RunAiEdit and hands the answer back through Ask. CloudAccountSheet switches between
 * sign-in and registration, rebuilding its body and footer on each switch, and revalidates on
 * every keystroke. On submit it first checks whether the login would replace another account's
 * local data; if so, it asks SwitchAccountSheet and may back up before calling Cloud.Connect.
 * Failed requests leave each sheet open with an error so the user can retry.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using WelsaTor;
using WelsaTor.Views;
using Lanbelix.Core;
using Lanbelix.Core.Sync;
using Lanbelix.Core.Theme;

namespace WelsaTor.Views.Sheets;

/// Anweisung für die KI zur Bearbeitung von Text (nutzt Opus 5)
public sealed class AiEditSheet : Sheet
{
    private readonly AppState _state;

    /// <summary>
    /// Text sent along with the instruction; it is never edited here.
    /// </summary>
    private readonly string _source;
    private readonly TextBox _instruction;
    private readonly TextBlock _error = ErrorLabel();

    /// <summary>
    /// Stays null unless Run completes, so Ask returns null when the sheet is closed without a
    /// successful answer.
    /// </summary>
    public string? Result { get; private set; }

    private AiEditSheet(AppState state, string source, bool onSelection)
        : base(Tr.L("KI-Bearbeitung", "AI edit"), 570)
    {
        _state = state;
        _source = source;

        Add(new TextBlock
        {
            Text = onSelection
                ? Tr.L("Die Auswahl wird an Anthropic geschickt und durch die Antwort ersetzt.",
                       "The selection is sent to Anthropic and replaced by the answer.")
                : Tr.L("Die ganze Notiz wird an Anthropic geschickt und durch die Antwort ersetzt.",
                       "The whole note is sent to Anthropic and replaced by the answer."),
            FontSize = 13.5,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim"),
            TextWrapping = TextWrapping.Wrap
        });
        _instruction = Ui.Field(
            Tr.L("z. B. kürzer fassen, Stichpunkte daraus machen …",
                 "e.g. make it shorter, turn it into bullet points …"),
            "", multiline: true, height: 34);
        _instruction.MinHeight = 80;
        Add(Ui.LabeledField(Tr.L("Anweisung", "Instruction"), _instruction));
        var model = Ui.Dim(Tr.L("Modell: claude-opus-5 · Inhalt verlässt dieses Gerät",
                                "Model: claude-opus-5 · content leaves this device"),
                           11.5);
        model.TextWrapping = TextWrapping.Wrap;
        Add(model);
        Add(_error);
        // The primary action starts Run without awaiting it and returns false, so the footer does
        // not end the sheet itself; Run closes it only after an answer arrives.
        Footer(Tr.L("Ausführen", "Run"), () => { _ = Run(); return false; },
               cancelTitle: "", primaryEnabled: true);

        Opened += (_, _) => _instruction.Focus();
    }

    /// <summary>
    /// Completes when the dialog closes and returns whatever Run stored in Result.
    /// </summary>
    public static async Task<string?> Ask(Window owner, AppState state, string source,
                                           bool onSelection)
    {
        var sheet = new AiEditSheet(state, source, onSelection);
        await sheet.ShowDialog(owner);
        return sheet.Result;
    }

    /// <summary>Schickt an Anthropic und übernimmt die Antwort; bei Fehler bleibt das Blatt offen.</summary>
    private async Task Run()
    {
        // A blank or whitespace-only instruction sends nothing and just puts the cursor back into
        // the field.
        if ((_instruction.Text ?? "").Trim().Length == 0)
        {
            _instruction.Focus();
            return;
        }
        // Called without a message, this clears the error from an earlier failed attempt.
        ShowError(_error);
        FooterBusy(Tr.L("Denkt nach …", "Thinking …"));
        try
        {
            // ConfigureAwait(true) resumes on the UI context, which the following Close and the
            // Footer rebuild in the catch block need.
            Result = await _state.RunAiEdit(_instruction.Text ?? "", _source).ConfigureAwait(true);
            Saved = true;
            Close();
        }
        catch (AnthropicException e)
        {
            // FooterBusy replaced the buttons, so the footer is rebuilt before showing the error;
            // the instruction stays editable for another try.
            Footer(Tr.L("Ausführen", "Run"), () => { _ = Run(); return false; },
                   cancelTitle: "", primaryEnabled: true);
            ShowError(_error, e.Message);
        }
    }
}

/// <summary>Anmelden oder Registrieren am Lanbelix-Cloud-Konto.</summary>
public sealed class CloudAccountSheet : Sheet
{
    /// <summary>
    /// Shared by Strength (below this, the score is 0) and Validate (below this, the primary button
    /// is disabled).
    /// </summary>
    private const int MinPasswordLength = 8;

    private readonly AppState _state;

    /// <summary>
    /// The inputs are created once as fields, so BuildBody can clear and re-add them on every mode
    /// switch without losing typed text.
    /// </summary>
    private readonly TextBox _email = Ui.Field("name@example.com", "", false, false, 34);
    private readonly TextBox _password = Ui.Field("", "", password: true, height: 34);
    private readonly TextBox _confirm = Ui.Field("", "", password: true, height: 34);
    private readonly TextBox _first = Ui.Field("", "", false, false, 34);
    private readonly TextBox _last = Ui.Field("", "", false, false, 34);
    private readonly TextBox _server =
        Ui.Field(CloudClient.DefaultBaseUrl, "", false, false, 34);
    private readonly TextBlock _error = ErrorLabel();
    private readonly TextBlock _mismatch;
    private readonly TextBlock _strengthLabel;
    /// <summary>
    /// One bar per strength point; Validate colours the first Score bars.
    /// </summary>
    private readonly Border[] _strengthBars = new Border[3];

    /// <summary>
    /// _busy blocks mode switches, server toggles and resubmits while a request is running.
    /// </summary>
    private bool _register;
    private bool _busy;
    private bool _showServer;

    private CloudAccountSheet(AppState state) : base(Tr.L("Lanbelix Cloud", "Lanbelix Cloud"), 480, 470)
    {
        _state = state;
        _mismatch = new TextBlock
        {
            Text = Tr.L("Die Passwörter stimmen nicht überein.", "The passwords do not match."),
            FontSize = 12.5,
            Foreground = new SolidColorBrush(_state.Theme.Caution),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        _strengthLabel = Ui.Mono("", 12, "B.TextMute");

        for (int i = 0; i < _strengthBars.Length; i++)
        {
            _strengthBars[i] = new Border
            {
                Height = 4, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 4, 0),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("B.Surface3")
            };
        }

        // Every input revalidates on change, which keeps the strength bars, mismatch hint and
        // primary button current.
        foreach (var box in new[] { _email, _password, _confirm, _first, _last, _server })
            box.TextChanged += (_, _) => Validate();

        _server.Text = state.Cloud.BaseUrl;
        // The server field starts hidden only when the stored URL is blank or normalizes to the
        // default.
        _showServer = !IsDefaultServer;

        BuildBody();
        BuildFooter();
        // Validate must run after BuildFooter, because it sets the enabled state of the footer
        // that was just created.
        Validate();
    }

    /// <summary>Konto gewechselt?</summary>
    public static async Task<bool> Show(Window owner, AppState state)
    {
        var sheet = new CloudAccountSheet(state);
        await sheet.ShowDialog(owner);
        return sheet.Saved;
    }

    private void BuildBody()
    {
        ClearBody();
        // Height follows the visible parts; for example, registering with the server field shown
        // gives 24 + 620 + 62 = 706, while a plain sign-in gives 454.
        Height = 24 + (_register ? 620 : 430) + (_showServer ? 62 : 0);

        Add(Ui.Segmented(
            [(false, Tr.L("Anmelden", "Sign in")), (true, Tr.L("Registrieren", "Register"))],
            _register,
            v =>
            {
                // Ignores clicks while a request is pending and clicks on the already selected
                // segment.
                if (_busy || v == _register)
                    return;
                _register = v;
                ShowError(_error);
                BuildBody();
                BuildFooter();
                Validate();
            }));

        if (_register)
        {
            var names = Ui.Row("*,*",
                Ui.LabeledField(Tr.L("Vorname", "First name"), _first),
                Ui.LabeledField(Tr.L("Nachname (optional)", "Last name (optional)"), _last));
            // A 6-pixel gap on each side separates the two name columns.
            names.Children[0].Margin = new Thickness(0, 0, 6, 0);
            names.Children[1].Margin = new Thickness(6, 0, 0, 0);
            Add(names);
        }

        Add(Ui.TextButton(
            _showServer
                ? Tr.L("Server", "Server")
                : Tr.L("Anderer Server …", "Different server …"),
            () =>
            {
                if (_busy)
                    return;
                _showServer = !_showServer;
                // Only the body is rebuilt here; the footer and validation do not depend on
                // whether the server field is visible.
                BuildBody();
            }, false));
        if (_showServer)
            Add(_server);

        Add(Ui.LabeledField(Tr.L("E-Mail", "Email"), _email));
        Add(Ui.LabeledField(Tr.L("Passwort (mind. 8 Zeichen)", "Password (min. 8 characters)"), _password));
        if (_register)
        {
            var bars = Ui.Stack(0, Orientation.Horizontal);
            foreach (var bar in _strengthBars)
            {
                bar.Width = 46;
                bars.Children.Add(bar);
            }
            Add(Ui.Stack(6, Orientation.Vertical, bars, _strengthLabel));
            Add(Ui.LabeledField(Tr.L("Passwort wiederholen", "Repeat password"), _confirm));
            Add(_mismatch);
        }

        Add(new TextBlock
        {
            Text = _register
                ? Tr.L("Dein Konto startet mit 14 Tagen Testphase. Notizen, Aufgaben und Planer werden zwischen "
                       + "deinen Geräten abgeglichen.",
                       "Your account starts with a 14-day trial. Notes, tasks and planner are kept in sync across your devices.")
                : Tr.L("Melde dich an, um diesen Rechner mit deinem Lanbelix-Cloud-Konto zu verbinden.",
                       "Sign in to connect this machine to your Lanbelix Cloud account."),
            FontSize = 13,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim"),
            TextWrapping = TextWrapping.Wrap
        });
        Add(_error);
    }

    private void BuildFooter() => Footer(
        _register ? Tr.L("Registrieren", "Register") : Tr.L("Anmelden", "Sign in"),
        () =>
        {
            // Returns false in every case, so the sheet closes only through Submit's own Close
            // call after a successful connect.
            if (_busy)
                return false;
            Submit();
            return false;
        },
        cancelTitle: "", primaryEnabled: true);

    private static string Text(TextBox box) => box.Text ?? "";

    /// <summary>Passwortstärke.</summary>
    private static (int Score, string Label) Strength(string pw)
    {
        if (pw.Length < MinPasswordLength)
            return (0, Tr.L("Zu kurz", "Too short"));
        int variety = 0;
        if (Regex.IsMatch(pw, @"[a-zäöüß]")) variety++;
        if (Regex.IsMatch(pw, @"[A-ZÄÖÜ]")) variety++;
        if (Regex.IsMatch(pw, @"[0-9]")) variety++;
        if (Regex.IsMatch(pw, @"[^A-Za-zÄÖÜäöüß0-9]")) variety++;
        if (pw.Length >= 14 && variety >= 3) return (3, Tr.L("Stark", "Strong"));
        if (pw.Length >= 10 && variety >= 2) return (2, Tr.L("Solide", "Solid"));
        return (1, Tr.L("Schwach", "Weak"));
    }

    private void Validate()
    {
        string password = Text(_password);
        var (score, label) = Strength(password);
        _strengthLabel.Text = label;
        // Score 0 (too short) uses the theme's Danger colour, and score 1 uses Caution.
        var color = score switch
        {
            3 => AppTheme.Hex("30d158"),
            2 => AppTheme.Hex("ffd60a"),
            1 => _state.Theme.Caution,
            _ => _state.Theme.Danger
        };
        for (int i = 0; i < _strengthBars.Length; i++)
        {
            // Bar i is lit when score > i, so score 2 colours the first two bars and resets the
            // third to the dynamic surface resource.
            if (score > i)
                _strengthBars[i].Background = new SolidColorBrush(color);
            else
                _strengthBars[i][!Border.BackgroundProperty] = new DynamicResourceExtension("B.Surface3");
        }

        // In sign-in mode the confirmation is ignored. The mismatch hint appears only after
        // something has been typed into the confirm box.
        bool match = !_register || Text(_confirm) == password;
        _mismatch.IsVisible = _register && Text(_confirm).Length > 0 && !match;

        // The first name and a matching confirmation are required only when registering; the last
        // name is always optional.
        bool ready = Text(_email).Trim().Length > 0
                     && Text(_server).Trim().Length > 0
                     && password.Length >= MinPasswordLength
                     && (!_register || (Text(_first).Trim().Length > 0 && match));
        SetPrimaryEnabled(ready && !_busy);
    }

    private bool IsDefaultServer
    {
        get
        {
            string value = Text(_server).Trim();
            // A blank server field also counts as the default.
            return value.Length == 0
                   || CloudClient.Normalize(value) == CloudClient.DefaultBaseUrl;
        }
    }

    /// <summary>
    /// Mode and credentials are captured before any await, so a later mode switch cannot change
    /// what is sent. Cancel aborts; Backup aborts if BackupForSwitch returns null; NoBackup
    /// proceeds without a backup. Any choice that continues sets confirmSwitch for Connect.
    /// </summary>
    private async void Submit()
    {
        string email = Text(_email).Trim();
        string password = Text(_password);
        bool register = _register;
        bool confirmSwitch = false;
        if (_state.Cloud.LoginWouldSwitch(email))
        {
            switch (await SwitchAccountSheet.Ask(this))
            {
                case SwitchChoice.Cancel:
                    return;
                case SwitchChoice.Backup:
                    if (_state.Cloud.BackupForSwitch() is null)
                    {
                        ShowError(_error, Tr.L("Sicherung fehlgeschlagen – Wechsel abgebrochen",
                                               "Backup failed – switch cancelled"));
                        return;
                    }
                    break;
            }
            confirmSwitch = true;
        }

        // Busy is set only after the switch dialog, since that dialog is itself modal.
        SetBusy(true);
        ShowError(_error);
        try
        {
            await _state.Cloud.Connect(email, password, register, confirmSwitch, Text(_server).Trim());
            if (register)
            {
                // Profile names are stored only after a registration has connected successfully.
                _state.ProfileFirstName = Text(_first).Trim();
                _state.ProfileLastName = Text(_last).Trim();
            }
            Saved = true;
            Close();
        }
        catch (CloudException e)
        {
            // Clearing busy rebuilds the footer that FooterBusy replaced, so the user can correct
            // the input and resubmit.
            SetBusy(false);
            ShowError(_error, Describe(e, register));
        }
    }

    private static string Describe(CloudException e, bool register)
    {
        // Only HTTP failures get specific wording; 404 is translated only for sign-in. Every other
        // case shows the exception's own message.
        if (e.Kind == CloudErrorKind.Http)
            switch (e.StatusCode)
            {
                case 401: return Tr.L("E-Mail oder Passwort stimmt nicht.", "Wrong email or password.");
                case 409: return Tr.L("Diese E-Mail ist bereits registriert.", "This email is already registered.");
                case 404 when !register: return Tr.L("Konto nicht gefunden.", "Account not found.");
            }
        return e.Message;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        if (busy)
        {
            // The primary button is disabled explicitly while busy.
            FooterBusy(Tr.L("Bitte warten …", "Please wait …"));
            SetPrimaryEnabled(false);
        }
        else
        {
            BuildFooter();
            // Validate restores the primary button's enabled state from the current input.
            Validate();
        }
    }
}

/// <summary>
/// Asks how to proceed when a login would replace another account's local data: switch without a
/// backup (ghost button), export and switch (footer primary), or cancel.
/// </summary>
internal sealed class SwitchAccountSheet : Sheet
{
    private SwitchChoice _choice;

    private SwitchAccountSheet() : base(Tr.L("Konto wechseln?", "Switch account?"), 510, 330)
    {
        Add(new TextBlock
        {
            Text = Tr.L("Auf diesem Gerät liegen die Daten eines anderen Kontos. Beim Wechsel werden sie lokal "
                        + "entfernt und durch die Daten des neuen Kontos ersetzt.",
                        "This device holds another account's data. Switching removes it locally and replaces it "
                        + "with the new account's data."),
            FontSize = 14,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim"),
            TextWrapping = TextWrapping.Wrap
        });
        Add(Ui.GhostButton(Tr.L("Ohne Sicherung wechseln", "Switch without a backup"), () =>
        {
            _choice = SwitchChoice.NoBackup;
            // The ghost button marks the sheet saved and closes it directly with NoBackup.
            Saved = true;
            Close();
        }, fillWidth: true));
        Footer(Tr.L("Exportieren & wechseln", "Export & switch"), () =>
        {
            _choice = SwitchChoice.Backup;
            // Returning true hands closing over to the footer. Ask then reports Backup only if the
            // sheet ends up Saved.
            return true;
        }, primaryEnabled: true);
    }

    public static async Task<SwitchChoice> Ask(Window owner)
    {
        var sheet = new SwitchAccountSheet();
        await sheet.ShowDialog(owner);
        // Any close that does not leave Saved set is reported as Cancel.
        return sheet.Saved ? sheet._choice : SwitchChoice.Cancel;
    }
}
