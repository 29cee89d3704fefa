/*
 * These are plain data holders for CalDAV sync: an account with its server and cached discovery
 * results, the calendars tied to it through AccountId, the events tied to a calendar through
 * CalendarId, and a sync status. The only logic is in computed members. Origin reduces the server
 * URL, Title and Message pick display text, and CalEvent.Copy clones an event.
 */
using System;

namespace Lanbelix.Core.Model;

// Ein CalDAV-Account = ein Server (Login).
public sealed class DavAccount
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public string Username { get; set; } = "";
    // gecachte Discovery-Ergebnisse
    public string Principal { get; set; } = "";
    public string CalendarHome { get; set; } = "";
    public int Position { get; set; }

    public string Origin
    {
        get
        {
            if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var u))
                return ServerUrl;
            return u.IsDefaultPort ? $"{u.Scheme}://{u.Host}" : $"{u.Scheme}://{u.Host}:{u.Port}";
        }
    }
}

public sealed class DavCalendar
{
    public string Id { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string Href { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ColorHex { get; set; } = "22e6ff";
    public string Ctag { get; set; } = "";
    public bool Enabled { get; set; } = true;   // ein-/ausblendbar
    public bool ReadOnly { get; set; }
    public int Position { get; set; }

    /// <summary>
    /// Falls back to a localized generic calendar name when DisplayName is empty.
    /// </summary>
    public string Title => DisplayName.Length > 0 ? DisplayName : Tr.L("Kalender", "Calendar");
}

// Normalisiertes Event zwischen ICS und SQLite. Rrule = RRULE-String.
public sealed class CalEvent
{
    public string Id { get; set; } = "";
    public string CalendarId { get; set; } = "";
    public string Uid { get; set; } = "";
    public string Href { get; set; } = "";
    public string Etag { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Location { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool AllDay { get; set; }
    public string Rrule { get; set; } = "";
    public string RawIcs { get; set; } = "";
    // Lokal angelegt/bearbeitet, noch nicht gepusht.
    public bool Dirty { get; set; }
    // Lokal gelöscht, noch nicht gepusht.
    public bool Deleted { get; set; }
    // Lokaler Änderungszeitpunkt.
    public DateTime LastModified { get; set; }
    // RFC 5545 RECURRENCE-ID: Einzelvorkommnis innerhalb einer Serie.
    public DateTime? RecurrenceId { get; set; }

    public bool Recurs => Rrule.Length > 0;
    /// <summary>
    /// Needs both a RecurrenceId and a non-empty Rrule, so an event with a RecurrenceId but no
    /// Rrule does not count as an occurrence.
    /// </summary>
    public bool IsOccurrence => RecurrenceId != null && Recurs;
    /// <summary>
    /// The clone is member-wise, and every member is a string, a value type or a nullable DateTime,
    /// so the two copies share no mutable object.
    /// </summary>
    public CalEvent Copy() => (CalEvent)MemberwiseClone();
}

// Sync-Zustand
public enum DavSyncState { Idle, Syncing, Ok, Error }

public sealed class DavSyncStatus
{
    public DavSyncState State { get; set; }
    public DateTime? LastSync { get; set; }
    public string Error { get; set; } = "";
    /// <summary>
    /// A timestamp is shown only in the Ok state, using the general short date-time pattern. Any
    /// state other than the three named ones falls into the error text with Error appended.
    /// </summary>
    public string Message => State switch
    {
        DavSyncState.Idle => Tr.L("Noch nicht synchronisiert", "Not synced yet"),
        DavSyncState.Syncing => Tr.L("Synchronisiere …", "Syncing …"),
        DavSyncState.Ok => LastSync is { } t
                           ? Tr.L("Aktualisiert ", "Updated ") + t.ToString("g", LocState.Culture)
                           : Tr.L("Aktualisiert", "Updated"),
        _ => Tr.L("Fehler: ", "Error: ") + Error,
    };
}
