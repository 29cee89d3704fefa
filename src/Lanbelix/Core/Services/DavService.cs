using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using Lanbelix.Core.Sync;

namespace Lanbelix.Core.Services;

/// <summary>
/// CalDAV-Kalender: Konten, Kalender und Termine im Fundus. Jede Änderung wird lokal gespeichert
/// (Dirty/Deleted) und dann zum Server geschoben; ein Sync zieht geänderte Kalender neu.
/// </summary>
public sealed class DavService
{
    private readonly Database _db;

    public DavService(Database db) => _db = db;

    public DavSyncStatus Status { get; } = new();

    /// <summary>Der letzte angestoßene Push; wer auf den Server warten will, wartet hierauf.</summary>
    public Task Pending { get; private set; } = Task.CompletedTask;

    public List<DavAccount> Accounts => _db.DavAccounts().Select(a => a.Account).ToList();

    public List<DavCalendar> Calendars => _db.DavCalendars();

    public List<DavCalendar> WritableCalendars => Calendars.Where(c => c.Enabled && !c.ReadOnly).ToList();

    public DavCalendar? Calendar(string id) => Calendars.FirstOrDefault(c => c.Id == id);

    /// <summary>Alle gespeicherten, nicht gelöschten Termine (Serien als ihr Master).</summary>
    public List<CalEvent> Events => Calendars.SelectMany(c => _db.CalEvents(c.Id)).Where(e => !e.Deleted).ToList();

    public CalEvent? Event(string id) => Events.FirstOrDefault(e => e.Id == id);

    private CalDavClient Client(string accountId)
    {
        var (account, password) = _db.DavAccounts().First(a => a.Account.Id == accountId);
        return new CalDavClient(account, password);
    }

    /// <summary>Legt ein Konto an: Discovery, Kalenderliste, dann der erste Sync.</summary>
    public async Task<DavAccount> AddAccount(string serverUrl, string username, string password)
    {
        var account = new DavAccount
        {
            Id = Guid.NewGuid().ToString("N"), ServerUrl = serverUrl.Trim(), Username = username.Trim(),
            Label = username.Trim(), Position = _db.DavAccounts().Count,
        };
        var client = new CalDavClient(account, password);
        (account.Principal, account.CalendarHome) = await client.Discover();
        var calendars = await client.ListCalendars();
        _db.Transaction(() =>
        {
            _db.UpsertDavAccount(account, password);
            foreach (var c in calendars) _db.UpsertDavCalendar(c);
        });
        await Sync();
        return account;
    }

    // MARK: — Änderungen

    public void CreateEvent(string calendarId, string summary, DateTime start, DateTime end, bool allDay, string location, string notes)
    {
        var cal = Calendar(calendarId) ?? throw new InvalidOperationException("unknown calendar " + calendarId);
        string uid = Guid.NewGuid().ToString();
        var e = new CalEvent
        {
            Uid = uid, CalendarId = calendarId, Href = cal.Href.TrimEnd('/') + "/" + uid + ".ics",
            Summary = summary, Start = start, End = end, AllDay = allDay, Location = location, Notes = notes,
        };
        e.Id = e.Href;
        e.RawIcs = ICal.Build(e);
        Store(e);
    }

    public void SaveEvent(CalEvent e)
    {
        e.RawIcs = ICal.Patch(e.RawIcs, e);
        Store(e);
    }

    public void SaveOccurrence(CalEvent master, DateTime recurrenceId, CalEvent occurrence)
    {
        var copy = master.Copy();
        copy.RawIcs = ICal.UpsertOverride(master.RawIcs, recurrenceId, occurrence);
        Store(copy);
    }

    public void DeleteOccurrence(CalEvent master, DateTime recurrenceId)
    {
        var copy = master.Copy();
        copy.RawIcs = ICal.AddExDate(master.RawIcs, recurrenceId, master.AllDay);
        Store(copy);
    }

    public void DeleteEvent(CalEvent master)
    {
        var copy = master.Copy();
        copy.Deleted = true;
        Store(copy);
    }

    private void Store(CalEvent e)
    {
        e.Dirty = true;
        e.LastModified = DateTime.UtcNow;
        _db.UpsertCalEvent(e);
        Pending = Push();
    }

    // MARK: — Server

    /// <summary>Schiebt alle lokalen Änderungen; Fehler landen im Status.</summary>
    public async Task Push()
    {
        await Pending;
        try { await PushDirty(); }
        catch (DavException ex) { Fail(ex); }
    }

    private async Task PushDirty()
    {
        foreach (var cal in Calendars)
        {
            var client = Client(cal.AccountId);
            foreach (var e in _db.CalEvents(cal.Id).Where(e => e.Dirty))
            {
                if (e.Deleted)
                {
                    if (e.Etag.Length > 0) await client.DeleteEvent(e.Href, e.Etag);
                    _db.DeleteCalEvent(e.Id);
                    continue;
                }
                string etag = await client.PutEvent(e.Href, e.RawIcs, e.Etag.Length > 0 ? e.Etag : null);
                _db.MarkCalEventPushed(e.Id, etag, e.RawIcs);
            }
        }
    }

    /// <summary>Erst schieben, dann jeden Kalender, dessen Ctag sich geändert hat, neu ziehen.</summary>
    public async Task Sync()
    {
        Status.State = DavSyncState.Syncing;
        try
        {
            await Pending;
            await PushDirty();
            foreach (var cal in Calendars.Where(c => c.Enabled))
            {
                var client = Client(cal.AccountId);
                string ctag = await client.Ctag(cal.Href);
                if (ctag.Length > 0 && ctag == cal.Ctag) continue;
                var remote = await client.FetchEvents(cal.Href);
                Apply(cal, remote);
                cal.Ctag = ctag;
                _db.UpsertDavCalendar(cal);
            }
            Status.State = DavSyncState.Ok;
            Status.LastSync = DateTime.Now;
        }
        catch (DavException ex) { Fail(ex); }
    }

    private void Fail(DavException ex)
    {
        Status.State = DavSyncState.Error;
        Status.Error = ex.Message;
    }

    /// <summary>Ersetzt die unveränderten lokalen Termine durch den Serverstand.</summary>
    private void Apply(DavCalendar cal, List<CalDavClient.RemoteEvent> remote)
    {
        var local = _db.CalEvents(cal.Id).ToDictionary(e => e.Id);
        _db.Transaction(() =>
        {
            foreach (var r in remote)
            {
                if (local.TryGetValue(r.Href, out var mine) && mine.Dirty) continue;
                if (ICal.Parse(r.Ics) is not { } ev) continue;
                _db.UpsertCalEvent(new CalEvent
                {
                    Id = r.Href, CalendarId = cal.Id, Href = r.Href, Etag = r.Etag, Uid = ev.Uid, Summary = ev.Summary,
                    Location = ev.Location, Notes = ev.Notes, Start = ev.Start, End = ev.End, AllDay = ev.AllDay,
                    Rrule = ev.Rrule, RawIcs = r.Ics, LastModified = ev.LastModified,
                });
            }
            var seen = remote.Select(r => r.Href).ToHashSet();
            foreach (var gone in local.Values.Where(e => !e.Dirty && !seen.Contains(e.Id)))
                _db.DeleteCalEvent(gone.Id);
        });
    }

    // MARK: — Anzeige

    /// <summary>
    /// Die Termine im Fenster, Serien aufgefaltet: jedes Vorkommen ist eine Kopie des Masters mit
    /// seiner RECURRENCE-ID; ein Override ersetzt das Vorkommen, das es betrifft.
    /// </summary>
    public List<CalEvent> Occurrences(DateTime from, DateTime to)
    {
        var result = new List<CalEvent>();
        foreach (var e in Events.Where(e => Calendar(e.CalendarId)?.Enabled ?? false))
        {
            if (!e.Recurs)
            {
                if (e.End > from && e.Start < to) result.Add(e);
                continue;
            }
            var overrides = ICal.Overrides(e.RawIcs);
            var length = e.End - e.Start;
            foreach (var start in Recurrence.Occurrences(e, from, to))
            {
                var instance = e.Copy();
                instance.RecurrenceId = start;
                instance.Start = start;
                instance.End = start + length;
                if (overrides.FirstOrDefault(o => ICal.SameInstant(o.RecurrenceId, start, e.AllDay)).Instance is { } o)
                {
                    (instance.Summary, instance.Location, instance.Notes) = (o.Summary, o.Location, o.Notes);
                    (instance.Start, instance.End, instance.AllDay) = (o.Start, o.End, o.AllDay);
                }
                result.Add(instance);
            }
        }
        return result.OrderBy(e => e.Start).ToList();
    }
}
