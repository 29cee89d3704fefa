/*
 * Builds three modal sheets for end-to-end encryption: first-time setup, unlocking this device and
 * changing the passphrase, plus shared text and warning blocks in E2EEUi. Each sheet re-checks its
 * input on every text change. Its primary button starts an async call on _state.Cloud, guarded by
 * a _busy flag that disables the button and shows a waiting footer. On a CloudException or a false
 * result the sheet clears _busy, rebuilds its body or footer and then shows the message. Setup has
 * a second phase that shows the returned recovery key, and its Done button is enabled only once
 * the user ticks that the key is stored.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanbelix.Core;
using Lanbelix.Core.Sync;

namespace WelsaTor.Views.Sheets;

/// <summary>
/// Gemeinsame Bausteine der Sheets zur Ende-zu-Ende-Verschlüsselung.
/// </summary>
internal static class E2EEUi
{
    /// <summary>Mindestlänge der Passphrase — ab hier aktiviert die Taste.</summary>
    internal const int MinPassphraseLength = 8;

    /// <summary>Erklärtext unter der Überschrift.</summary>
    internal static TextBlock Explainer(string text) => new()
    {
        Text = text,
        FontSize = 13.5,
        TextWrapping = TextWrapping.Wrap,
        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.TextDim")
    };

    /// <summary>Dezente Warnbox.</summary>
    internal static Border Warning(string text) => new()
    {
        Child = new TextBlock
        {
            Text = text,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.Caution")
        },
        Padding = new Avalonia.Thickness(12),
        CornerRadius = new Avalonia.CornerRadius(10),
        [!Border.BackgroundProperty] = new DynamicResourceExtension("B.CautionSoft")
    };
}

/// <summary>
/// Zwei Phasen: erst Passphrase vergeben, dann den erzeugten Wiederherstellungsschlüssel
/// bestätigen — erst danach schliesst das Sheet. Der Schlüssel wird genau hier einmal gezeigt.
/// </summary>
public sealed class E2EESetupSheet : Sheet
{
    private readonly AppState _state;
    private readonly TextBox _pass = Ui.Field("", "", password: true, multiline: false, height: 34);
    private readonly TextBox _confirm = Ui.Field("", "", password: true, multiline: false, height: 34);
    private readonly TextBlock _error = ErrorLabel();
    /// <summary>
    /// True from the start of EnableEncryption until phase two or an error; while set, the footer
    /// callback ignores clicks and Validate keeps the button off.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Mirrors the "stored safely" checkbox; it starts false, so Done begins disabled.
    /// </summary>
    private bool _stored;

    private E2EESetupSheet(AppState state) : base(Tr.L("Ende-zu-Ende-Verschlüsselung", "End-to-end encryption"), 520, 520)
    {
        _state = state;
        // The same TextBox instances are re-added on every rebuild, so these handlers are wired
        // once here and keep working after BuildPhaseOne runs again; typed text survives a rebuild
        // too.
        _pass.TextChanged += delegate { Validate(); };
        _confirm.TextChanged += delegate { Validate(); };
        BuildPhaseOne();
    }

    private static string Text(TextBox box) => box.Text ?? "";

    private void BuildPhaseOne()
    {
        ClearBody();
        Add(E2EEUi.Explainer(Tr.L(
            "Deine Inhalte werden vor dem Hochladen auf diesem Gerät verschlüsselt. Der Server speichert nur noch Chiffrat — die Passphrase verlässt dieses Gerät nie.",
            "Your content is encrypted on this device before upload. The server only ever stores ciphertext — the passphrase never leaves this device.")));
        Add(Ui.LabeledField(Tr.L("Passphrase (mind. 8 Zeichen)", "Passphrase (min. 8 characters)"), _pass));
        Add(Ui.LabeledField(Tr.L("Passphrase bestätigen", "Confirm passphrase"), _confirm));
        Add(E2EEUi.Warning(Tr.L(
            "Ohne Passphrase und ohne Wiederherstellungsschlüssel sind die Daten dauerhaft verloren — niemand kann sie zurückholen.",
            "Without the passphrase and without the recovery key the data is lost permanently — nobody can recover it.")));
        Add(_error);
        // The callback returns false in both branches; EnableEncryption runs on without being
        // awaited and advances the sheet by rebuilding it.
        Footer(Tr.L("Aktivieren", "Activate"), delegate
        {
            if (_busy) return false;
            EnableEncryption();
            return false;
        }, primaryDestructive: true);
        Validate();
    }

    private void Validate()
    {
        string pass = Text(_pass);
        // Example: "abcdefgh" in both boxes (8 characters, equal) enables the button; "abcdefg"
        // (7) or a differing confirmation disables it.
        SetPrimaryEnabled(!_busy && pass.Length >= E2EEUi.MinPassphraseLength && Text(_confirm) == pass);
    }

    private async void EnableEncryption()
    {
        // Set before the await so a second click during the call is rejected by the footer
        // callback and by Validate.
        _busy = true;
        FooterBusy(Tr.L("Bitte warten …", "Please wait …"));
        SetPrimaryEnabled(false);
        try
        {
            // SetupE2EE takes the passphrase and returns the recovery key text, which is passed
            // straight to phase two and lives only in locals and closures, not in a field.
            string key = await _state.Cloud.SetupE2EE(Text(_pass));
            BuildPhaseTwo(key);
        }
        catch (CloudException ex)
        {
            // _busy is cleared before rebuilding because BuildPhaseOne ends in Validate, which
            // would otherwise keep the button disabled; the error is shown after the rebuild,
            // which re-adds _error.
            _busy = false;
            BuildPhaseOne();
            ShowError(_error, ex.Message);
        }
    }

    private void BuildPhaseTwo(string recoveryKey)
    {
        // Clears the busy state left by EnableEncryption; phase two has no busy state of its own.
        _busy = false;
        ClearBody();
        Add(E2EEUi.Explainer(Tr.L(
            "Bewahre diesen Wiederherstellungsschlüssel sicher auf. Er ist der einzige Weg zurück, wenn du die Passphrase vergisst.",
            "Keep this recovery key somewhere safe. It is the only way back if you forget the passphrase.")));
        SelectableTextBlock keyBlock = new()
        {
            Text = recoveryKey,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("B.Text"),
            [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("F.Mono")
        };
        Border keyBox = new()
        {
            Child = keyBlock,
            Padding = new Avalonia.Thickness(14),
            CornerRadius = new Avalonia.CornerRadius(10),
            BorderThickness = new Avalonia.Thickness(1),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("B.Surface2"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("B.Border")
        };
        Add(keyBox);
        Button copy = null!;
        // copy is declared first so the click handler can hand the button itself to CopyKey for
        // the label swap.
        copy = Ui.GhostButton(Tr.L("Kopieren", "Copy"), delegate { CopyKey(copy, recoveryKey); });
        StackPanel copyRow = Ui.Stack(0, Orientation.Horizontal, copy);
        copyRow.HorizontalAlignment = HorizontalAlignment.Left;
        Add(copyRow);
        Add(Ui.Check(Tr.L("Ich habe den Schlüssel sicher gespeichert.", "I have stored the key safely."), false,
            on =>
            {
                _stored = on;
                // Unticking disables Done again.
                SetPrimaryEnabled(on);
            }));
        // Done returns true unconditionally; the button's enabled state, tied to the checkbox, is
        // the only gate.
        Footer(Tr.L("Fertig", "Done"), delegate { return true; }, primaryDestructive: true);
        // Applied after Footer so the newly built footer starts in the checkbox's state, which is
        // disabled at first.
        SetPrimaryEnabled(_stored);
        HideCancel();
    }

    private async void CopyKey(Button button, string key)
    {
        IClipboard? clipboard = Clipboard;
        // Without a clipboard the click does nothing and the label stays unchanged.
        if (clipboard is null) return;
        await clipboard.SetTextAsync(key);
        // The label from before the first copy is kept in Tag, so a second click during the
        // 1.8-second "Copied!" feedback still restores it.
        button.Tag ??= button.Content;
        button.Content = Tr.L("Kopiert!", "Copied!");
        await Task.Delay(1800);
        // Puts back the label saved in Tag once the delay has passed.
        Dispatcher.UIThread.Post(() => button.Content = button.Tag);
    }

    private void HideCancel()
    {
        // Finds a control by position: the fifth child of the content Grid as a footer Grid, its
        // second child as a trailing StackPanel, whose first control is hidden. If the shape fails
        // to match at any step, it returns without changing anything.
        if (Content is not Grid shell || shell.Children.Count < 5) return;
        if (shell.Children[4] is not Grid footer || footer.Children.Count < 2
            || footer.Children[1] is not StackPanel trailing || trailing.Children.Count == 0) return;
        trailing.Children[0].IsVisible = false;
    }

    /// <summary>
    /// The constructor is private, so this is the way to open the sheet; the returned task
    /// completes when the dialog closes.
    /// </summary>
    public static async Task Show(Window owner, AppState state)
    {
        var sheet = new E2EESetupSheet(state);
        await sheet.ShowDialog(owner);
    }
}

/// <summary>
/// Entsperren dieses Geräts per Passphrase oder Wiederherstellungsschlüssel.
/// </summary>
public sealed class E2EEUnlockSheet : Sheet
{
    private readonly AppState _state;
    private readonly TextBox _pass = Ui.Field("", "", password: true, multiline: false, height: 34);
    private readonly TextBox _recovery = Ui.Field("XXXX-XXXX-XXXX-XXXX", "", password: false, multiline: false, height: 34);
    private readonly TextBlock _error = ErrorLabel();
    /// <summary>
    /// Decides which field is shown, what Validate checks and which Cloud call Unlock makes.
    /// </summary>
    private bool _useRecoveryKey;
    private bool _busy;

    private E2EEUnlockSheet(AppState state) : base(Tr.L("Entsperren", "Unlock"), 520, 420)
    {
        _state = state;
        _pass.TextChanged += delegate { Validate(); };
        _recovery.TextChanged += delegate { Validate(); };
        Build();
    }

    private static string Text(TextBox box) => box.Text ?? "";

    private void Build()
    {
        ClearBody();
        Add(E2EEUi.Explainer(Tr.L(
            "Dieses Gerät kann die verschlüsselten Inhalte noch nicht lesen. Gib die Passphrase ein oder nutze den Wiederherstellungsschlüssel.",
            "This device cannot read the encrypted content yet. Enter the passphrase or use the recovery key.")));
        Border modeTabs = Ui.Segmented(
            new (bool, string)[] { (false, Tr.L("Passphrase", "Passphrase")), (true, Tr.L("Wiederherstellungsschlüssel", "Recovery key")) },
            _useRecoveryKey, value =>
            {
                // Ignored while an unlock is running or when the current tab is picked again; a
                // real switch clears both fields and the error, then rebuilds with the other
                // field.
                if (_busy || value == _useRecoveryKey) return;
                _useRecoveryKey = value;
                _pass.Text = "";
                _recovery.Text = "";
                ShowError(_error, "");
                Build();
            });
        Add(modeTabs);
        Add(_useRecoveryKey
            ? Ui.LabeledField(Tr.L("Wiederherstellungsschlüssel", "Recovery key"), _recovery)
            : Ui.LabeledField(Tr.L("Passphrase", "Passphrase"), _pass));
        Add(_error);
        Footer(Tr.L("Entsperren", "Unlock"), delegate
        {
            if (_busy) return false;
            Unlock();
            return false;
        }, primaryDestructive: true);
        Validate();
    }

    private void Validate()
    {
        // The recovery key is trimmed, so whitespace alone keeps the button off; the passphrase is
        // not trimmed, so a single space enables it.
        bool ready = _useRecoveryKey ? Text(_recovery).Trim().Length > 0 : Text(_pass).Length > 0;
        SetPrimaryEnabled(!_busy && ready);
    }

    private async void Unlock()
    {
        _busy = true;
        FooterBusy(Tr.L("Bitte warten …", "Please wait …"));
        SetPrimaryEnabled(false);
        try
        {
            // A false result means the secret was not accepted, handled apart from a
            // CloudException, which carries its own message.
            bool ok = _useRecoveryKey
                ? await _state.Cloud.UnlockE2EEWithRecoveryKey(Text(_recovery).Trim())
                : await _state.Cloud.UnlockE2EE(Text(_pass));
            if (ok)
            {
                // Saved is set before Close so the flag is in place when the dialog ends.
                Saved = true;
                Close();
                return;
            }
            // _busy is cleared first so Build's Validate can re-enable the button, and the error
            // goes in after Build, which re-adds _error; unlike a tab switch, the typed text
            // stays.
            _busy = false;
            Build();
            ShowError(_error, _useRecoveryKey
                ? Tr.L("Wiederherstellungsschlüssel ungültig.", "Recovery key invalid.")
                : Tr.L("Falsche Passphrase.", "Wrong passphrase."));
        }
        catch (CloudException ex)
        {
            _busy = false;
            Build();
            ShowError(_error, ex.Message);
        }
    }

    public static async Task Show(Window owner, AppState state)
    {
        var sheet = new E2EEUnlockSheet(state);
        await sheet.ShowDialog(owner);
    }
}

/// <summary>E2EE-Passphrase ändern (nur der Schlüsselumschlag wird neu verpackt).</summary>
public sealed class E2EEChangePassphraseSheet : Sheet
{
    private readonly AppState _state;
    private readonly TextBox _pass = Ui.Field("", "", password: true, multiline: false, height: 34);
    private readonly TextBox _confirm = Ui.Field("", "", password: true, multiline: false, height: 34);
    private readonly TextBlock _error = ErrorLabel();
    private bool _busy;

    private E2EEChangePassphraseSheet(AppState state) : base(Tr.L("Passphrase ändern", "Change passphrase"), 520, 400)
    {
        _state = state;
        _pass.TextChanged += delegate { Validate(); };
        _confirm.TextChanged += delegate { Validate(); };
        // The body is built once here; a failure rebuilds only the footer, so the fields and their
        // text stay.
        Add(E2EEUi.Explainer(Tr.L(
            "Nur der Schlüsselumschlag wird neu verpackt: die Änderung wirkt auf allen Geräten, ein Neu-Upload der Inhalte ist nicht nötig.",
            "Only the key envelope is re-wrapped: the change applies on all devices, and no content needs to be re-uploaded.")));
        Add(Ui.LabeledField(Tr.L("Neue Passphrase (mind. 8 Zeichen)", "New passphrase (min. 8 characters)"), _pass));
        Add(Ui.LabeledField(Tr.L("Bestätigen", "Confirm"), _confirm));
        Add(_error);
        BuildFooter();
        Validate();
    }

    private static string Text(TextBox box) => box.Text ?? "";

    private void BuildFooter()
    {
        Footer(Tr.L("Ändern", "Change"), delegate
        {
            if (_busy) return false;
            Change();
            return false;
        }, primaryDestructive: true);
    }

    private void Validate()
    {
        string pass = Text(_pass);
        SetPrimaryEnabled(!_busy && pass.Length >= E2EEUi.MinPassphraseLength && Text(_confirm) == pass);
    }

    private async void Change()
    {
        _busy = true;
        FooterBusy(Tr.L("Bitte warten …", "Please wait …"));
        SetPrimaryEnabled(false);
        try
        {
            if (await _state.Cloud.ChangeE2EEPassphrase(Text(_pass)))
            {
                Saved = true;
                Close();
                return;
            }
            // A false result from ChangeE2EEPassphrase gets a generic message that suggests the
            // store may be locked.
            Fail(Tr.L("Ändern fehlgeschlagen (gesperrt?).", "Change failed (locked?)."));
        }
        catch (CloudException ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Shared failure path: clear _busy, recreate the footer after FooterBusy, re-run Validate so
    /// the button reflects the still-filled fields, then show the message.
    /// </summary>
    private void Fail(string message)
    {
        _busy = false;
        BuildFooter();
        Validate();
        ShowError(_error, message);
    }

    /// <summary>
    /// Entry point for the private constructor; completes when the dialog closes.
    /// </summary>
    public static async Task Show(Window owner, AppState state)
    {
        var sheet = new E2EEChangePassphraseSheet(state);
        await sheet.ShowDialog(owner);
    }
}
