/*
 * Builds a modal sheet that creates, edits and deletes a calendar event, plus a small sheet that
 * asks whether a change applies to one occurrence or to the whole series. The editor keeps its own
 * event object and copies the field values into it through Normalize only when saving. For
 * existing events, changes are written onto the stored master that was looked up at construction.
 * When the event is an occurrence of a series, saving and deleting first ask ScopeSheet, and the
 * chosen scope decides between occurrence-level and series-level calls on state.Dav.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanbelix.Core;
using Lanbelix.Core.Model;

namespace WelsaTor.Views.Sheets;

public sealed partial class EventEditor : Sheet
{
    readonly AppState _state;
    readonly CalEvent _event;
    /// <summary>
    /// Stored event found by the occurrence's id, falling back to the passed event; null only for
    /// new events, which never reach the paths that dereference it.
    /// </summary>
    readonly CalEvent? _master;
    readonly bool _isNew;
    readonly TextBox _title, _location, _notes;
    readonly DateTimePicker _start, _end;
    readonly TextBlock _calendarLabel;
    readonly Border _calendarDot;
    readonly Popup _calendarPopup;
    readonly ContentControl _allDayHost;
    /// <summary>
    /// Current picker selection; it reaches _event.CalendarId only when Normalize runs.
    /// </summary>
    string _calendarId;
    bool _allDay;

    EventEditor(AppState state, CalEvent? existing, DateTime? presetDay)
        : base(existing == null ? Tr.L("Neuer Termin", "New event") : Tr.L("Termin", "Event"), 500)
    {
        _state = state;
        _isNew = existing == null;
        // Edits go onto the stored master; an occurrence brings its own times and RECURRENCE-ID.
        _master = existing == null ? null : state.Dav.Event(existing.Id) ?? existing;
        // Defaults to the preset day at 09:00, otherwise the next full hour today; at 14:35 this
        // gives 15:00, and at 23:10 it rolls over to tomorrow 00:00.
        var start = presetDay?.Date.AddHours(9) ?? DateTime.Today.AddHours(DateTime.Now.Hour + 1);
        // New events last one hour and land in the first writable calendar; Show refuses to open
        // for a new event when that list is empty, so index 0 exists.
        _event = existing?.Copy() ?? new CalEvent { Start = start, End = start.AddHours(1), CalendarId = state.Dav.WritableCalendars[0].Id };
        _calendarId = _event.CalendarId;
        _title = Ui.Field(Tr.L("Titel", "Title"), _event.Summary);
        _location = Ui.Field(Tr.L("Ort", "Location"), _event.Location);
        _notes = Ui.Field(Tr.L("Notizen", "Notes"), _event.Notes, multiline: true);
        _notes.MinHeight = 80;
        _start = new DateTimePicker(_event.Start);
        _end = new DateTimePicker(_event.End);
        _calendarDot = Ui.Dot(CalendarBrush(_calendarId), 10, false);
        _calendarLabel = Ui.Label(CalendarTitle(_calendarId), 13.5);
        _calendarPopup = new Popup { Placement = PlacementMode.Bottom, IsLightDismissEnabled = true };
        _allDayHost = new ContentControl();
        SetHeaderDot(CalendarBrush(_calendarId));

        Add(Ui.LabeledField(Tr.L("Titel", "Title"), _title));
        Add(Ui.LabeledField(Tr.L("Kalender", "Calendar"), CalendarPicker()));
        Add(Ui.Row("*,Auto", Ui.Label(Tr.L("Ganztägig", "All day"), 13.5), _allDayHost));
        // Runs after the row holding _allDayHost is added and after the pickers exist, because it
        // fills the host and hides the pickers' time parts.
        SetAllDay(_event.AllDay);
        Add(Ui.LabeledField(Tr.L("Beginn", "Start"), _start));
        Add(Ui.LabeledField(Tr.L("Ende", "End"), _end));
        Add(Ui.LabeledField(Tr.L("Ort", "Location"), _location));
        Add(Ui.LabeledField(Tr.L("Notizen", "Notes"), _notes));
        if (_event.Recurs) Add(InfoRow(Tr.L("Wiederholt sich: ", "Repeats: ") + _event.Rrule));
        // A delete action is offered only for existing events; its task is discarded, so deletion
        // runs on its own after the click.
        Footer(Tr.L("Sichern", "Save"), OnSave, _isNew ? null : () => _ = OnDelete());
        // An unknown calendar counts as writable here; only a known read-only one disables Save.
        SetPrimaryEnabled(!(state.Dav.Calendar(_calendarId)?.ReadOnly ?? false));
    }

    public static async Task Show(Window owner, AppState state, CalEvent? existing, DateTime? presetDay)
    {
        // Editing an existing event is still allowed when no calendar is writable.
        if (existing == null && state.Dav.WritableCalendars.Count == 0) return;
        var sheet = new EventEditor(state, existing, presetDay);
        await sheet.ShowDialog(owner);
    }

    Control CalendarPicker()
    {
        var field = new Border
        {
            Child = Ui.Row("Auto,8,*,Auto", _calendarDot, new Panel(), _calendarLabel, Ui.Mono("▾", 12, "B.TextMute")),
            Height = 34, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7), BorderThickness = new Thickness(1),
        };
        field.Bind(Border.BackgroundProperty, Ui.Res("B.Surface2"));
        field.Bind(Border.BorderBrushProperty, Ui.Res("B.Border"));
        _calendarPopup.PlacementTarget = field;
        // The list is rebuilt on every open so the checkmark follows the current _calendarId.
        field.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            _calendarPopup.Child = CalendarList();
            _calendarPopup.IsOpen = true;
        };

        var host = new Panel();
        host.Children.Add(field);
        host.Children.Add(_calendarPopup);
        return host;
    }

    Control CalendarList()
    {
        var list = Ui.Stack(2);
        // Only writable calendars are listed, so picking one moves an event off a read-only
        // calendar and re-enables Save.
        foreach (var c in _state.Dav.WritableCalendars)
        {
            var row = new Border
            {
                Child = Ui.Row("Auto,8,*,Auto", Ui.Dot(CalendarBrush(c.Id), 10, false), new Panel(), Ui.Label(c.Title), Ui.Mono(c.Id == _calendarId ? "✓" : "")),
                Padding = new Thickness(10, 7), CornerRadius = new CornerRadius(8),
            };
            Ui.Hoverable(row, "Transparent", "B.Surface2");
            var id = c.Id;
            row.PointerPressed += (s, e) =>
            {
                if (!Ui.IsLeftPress(s, e)) return;
                _calendarId = id;
                _calendarDot.Background = CalendarBrush(id);
                _calendarLabel.Text = CalendarTitle(id);
                SetHeaderDot(CalendarBrush(id));
                SetPrimaryEnabled(!(_state.Dav.Calendar(id)?.ReadOnly ?? false));
                _calendarPopup.IsOpen = false;
            };
            list.Children.Add(row);
        }
        var popup = new Border
        {
            Child = list, MinWidth = 240,
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
        };
        popup.Bind(Border.BackgroundProperty, Ui.Res("B.Surface"));
        popup.Bind(Border.BorderBrushProperty, Ui.Res("B.Border"));
        return popup;
    }

    /// <summary>
    /// An id with no matching calendar falls back to a fixed default colour, passed through the
    /// theme like any calendar colour.
    /// </summary>
    IBrush CalendarBrush(string id) => new SolidColorBrush(_state.Theme.BrandColor(_state.Dav.Calendar(id)?.ColorHex ?? "7a1ce0"));

    string CalendarTitle(string id) => _state.Dav.Calendar(id)?.Title ?? Tr.L("Kein Kalender", "No calendar");

    static Control InfoRow(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        t.Bind(TextBlock.ForegroundProperty, Ui.Res("B.TextDim"));
        t.Bind(TextBlock.FontFamilyProperty, Ui.Res("F.Mono"));
        return Ui.Card(t, 10);
    }

    /// <summary>
    /// The toggle is recreated with this method as its callback, so each flip rebuilds it showing
    /// the new state.
    /// </summary>
    void SetAllDay(bool on)
    {
        _allDay = on;
        _event.AllDay = on;
        _start.ShowTime = _end.ShowTime = !on;
        _allDayHost.Content = Ui.Toggle(on, SetAllDay);
    }

    /// <summary>
    /// Returns false when the calendar is read-only or when the save is handed to SaveWithScope;
    /// that method then sets Saved and closes the sheet itself.
    /// </summary>
    bool OnSave()
    {
        // Checked again here because the calendar can change after the button state was set.
        if (_state.Dav.Calendar(_calendarId)?.ReadOnly ?? false) return false;
        Normalize();
        // Only an occurrence that carries a RecurrenceId within a recurring series needs a scope
        // choice; every other event saves directly below.
        if (!_isNew && _event.RecurrenceId is { } rid && _event.Recurs)
        {
            _ = SaveWithScope(rid);
            return false;
        }
        if (_isNew)
            _state.Dav.CreateEvent(_calendarId, _event.Summary, _event.Start, _event.End, _event.AllDay,
                _event.Location, _event.Notes);
        else
        {
            // The edited fields are applied onto the master so that properties the editor does not
            // show are kept.
            var copy = _master!.Copy();
            copy.CalendarId = _calendarId;
            copy.Summary = _event.Summary;
            copy.Location = _event.Location;
            copy.Notes = _event.Notes;
            copy.AllDay = _event.AllDay;
            copy.Start = _event.Start;
            copy.End = _event.End;
            _state.Dav.SaveEvent(copy);
        }
        return true;
    }

    async Task SaveWithScope(DateTime recurrenceId)
    {
        var scope = await ScopeSheet.Ask(this, Tr.L("Änderung anwenden auf …", "Apply the change to …"),
            Tr.L("Dieser Termin gehört zu einer Serie.", "This event belongs to a series."),
            Tr.L("Nur diesen Termin", "This event only"), Tr.L("Nur der Termin am ", "Only the event on ") + recurrenceId.ToString("d", LocState.Culture) + Tr.L(" wird geändert.", " is changed."),
            Tr.L("Ganze Serie", "Whole series"));
        switch (scope)
        {
            case SeriesScope.Single:
            {
                // The edited occurrence, with its own times, is stored as an override at its
                // RecurrenceId.
                var copy = _event.Copy();
                copy.CalendarId = _calendarId;
                _state.Dav.SaveOccurrence(_master!, recurrenceId, copy);
                break;
            }
            case SeriesScope.Series:
            {
                var copy = _master!.Copy();
                copy.CalendarId = _calendarId;
                copy.Summary = _event.Summary;
                copy.Location = _event.Location;
                copy.Notes = _event.Notes;
                copy.AllDay = _event.AllDay;
                // The master keeps its start date but takes the new time of day and duration: a
                // master starting Mon 10:00, edited on a Wednesday to 14:00–15:30, becomes Mon
                // 14:00–15:30.
                var duration = _event.End - _event.Start;
                copy.Start = copy.Start.Date + _event.Start.TimeOfDay;
                copy.End = copy.Start + duration;
                _state.Dav.SaveEvent(copy);
                break;
            }
            // Any other scope value leaves the editor open and saves nothing.
            default: return;
        }
        Saved = true;
        Close();
    }

    void Normalize()
    {
        _event.CalendarId = _calendarId;
        _event.Summary = _title.Text?.Trim() ?? "";
        _event.Location = _location.Text?.Trim() ?? "";
        // Notes keep their whitespace, while title and location are trimmed.
        _event.Notes = _notes.Text ?? "";
        _event.AllDay = _allDay;
        _event.Start = _start.Value;
        _event.End = _end.Value;
        // An end at or before the start is replaced: start 10:00 with end 09:00 becomes end 11:00,
        // and an all-day event gets 24 hours.
        if (_event.End <= _event.Start)
            _event.End = _event.Start.AddHours(_allDay ? 24 : 1);
    }

    async Task OnDelete()
    {
        // Uses the same occurrence test as OnSave.
        if (_event.RecurrenceId is { } rid && _event.Recurs)
        {
            var scope = await ScopeSheet.Ask(this, Tr.L("Termin löschen", "Delete event"),
                Tr.L("Dieser Termin gehört zu einer Serie.", "This event belongs to a series."),
                Tr.L("Nur diesen Termin", "This event only"), Tr.L("Nur der Termin am ", "Only the event on ") + rid.ToString("d", LocState.Culture) + Tr.L(" wird gelöscht.", " is deleted."),
                Tr.L("Ganze Serie", "Whole series"));
            switch (scope)
            {
                case SeriesScope.Single: _state.Dav.DeleteOccurrence(_master!, rid); break;
                case SeriesScope.Series: _state.Dav.DeleteEvent(_master!); break;
                default: return;
            }
        }
        else
        {
            // Without a series scope, confirmation deletes the master, which is the stored form of
            // this event.
            if (!await ConfirmSheet.Ask(this, Tr.L("Termin löschen", "Delete event"), Tr.L("Diesen Termin löschen?", "Delete this event?")))
                return;
            _state.Dav.DeleteEvent(_master!);
        }
        // Set only after a deletion actually happened; cancelling either prompt returns before
        // this.
        DeleteRequested = true;
        Close();
    }
}

/// <summary>
/// Clicking the card closes the sheet with Single, and the footer's primary button sets Series; Ask
/// reads Scope once the dialog has closed.
/// </summary>
internal sealed class ScopeSheet : Sheet
{
    /// <summary>
    /// Holds the default enum value when the sheet is closed without either choice.
    /// </summary>
    public SeriesScope Scope { get; private set; }

    ScopeSheet(string title, string message, string singleLabel, string singleHint, string seriesLabel)
        : base(title, 470, 330, null)
    {
        var body = new TextBlock { Text = message, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        body.Bind(TextBlock.ForegroundProperty, Ui.Res("B.TextDim"));
        Add(body);

        var label = Ui.Label(singleLabel, 14.5, true);
        var hint = new TextBlock { Text = singleHint, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        hint.Bind(TextBlock.ForegroundProperty, Ui.Res("B.TextMute"));
        var single = Ui.Card(Ui.Stack(3, Orientation.Vertical, label, hint), 14);
        single.PointerPressed += (s, e) =>
        {
            if (!Ui.IsLeftPress(s, e)) return;
            Scope = SeriesScope.Single;
            Close();
        };
        Add(single);

        // Returning true lets the footer close the sheet once Series is recorded.
        Footer(seriesLabel, () => { Scope = SeriesScope.Series; return true; }, null, "", true);
    }

    public static async Task<SeriesScope> Ask(Window owner, string title, string message, string singleLabel, string singleHint, string seriesLabel)
    {
        var sheet = new ScopeSheet(title, message, singleLabel, singleHint, seriesLabel);
        await sheet.ShowDialog(owner);
        return sheet.Scope;
    }
}
