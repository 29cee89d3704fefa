/*
 * Exercises the iCalendar code on plain text: ICal parses, patches, builds and edits overrides and
 * EXDATEs, Recurrence expands RRULE series into dates, VTimeZone emits timezone blocks and
 * MultiStatusParser reads CalDAV multistatus XML. The first test chains its steps, so each
 * assertion runs on the string the previous step returned. Times that must match exactly use
 * DateTimeKind.Utc or are compared after ToUniversalTime, since the source stamps end in Z.
 */
using Lanbelix.Core.Model;
using Lanbelix.Core.Sync;
using Xunit;

namespace Lanbelix.Tests;

public class CalendarTests
{
    /// <summary>
    /// A series from Monday 5 January 2026, 09:00 UTC, on Mondays and Wednesdays, six times: the
    /// 5th, 7th, 12th, 14th, 19th and 21st. Patch must keep its X- property, its VALARM with its
    /// own DESCRIPTION, and its X-WR-CALNAME. The event DESCRIPTION is folded onto a line that
    /// starts with a space.
    /// </summary>
    private const string Ics =
        "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Fremd//DE\r\nX-WR-CALNAME:Team\r\n" +
        "BEGIN:VEVENT\r\nUID:abc-1\r\nDTSTAMP:20260101T080000Z\r\nDTSTART:20260105T090000Z\r\nDTEND:20260105T100000Z\r\n" +
        "SUMMARY:Standup\r\nDESCRIPTION:Eine sehr lange Beschreibung die über die Zeilengrenze von fünfundsiebzig Oktetten\r\n  hinausgeht\r\n" +
        "RRULE:FREQ=WEEKLY;BYDAY=MO,WE;COUNT=6\r\nX-FREMD:bleibt\r\n" +
        "BEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:Erinnerung\r\nTRIGGER:-PT10M\r\nEND:VALARM\r\n" +
        "END:VEVENT\r\nEND:VCALENDAR\r\n";

    /// <summary>
    /// Copies the parsed fields into the editable model and keeps the source text in RawIcs, where
    /// Recurrence.Occurrences reads EXDATE lines.
    /// </summary>
    private static CalEvent From(ICal.Event e, string raw) => new()
    {
        Uid = e.Uid, Summary = e.Summary, Start = e.Start, End = e.End, AllDay = e.AllDay, Rrule = e.Rrule, RawIcs = raw, Notes = e.Notes,
    };

    [Fact]
    public void ParsePatchOverrideAndExDateKeepWhatTheyDoNotUnderstand()
    {
        var ev = ICal.Parse(Ics)!;
        Assert.Equal("abc-1", ev.Uid);
        Assert.Equal("Standup", ev.Summary);
        // Unfolding joins the continuation line back on, so the notes end with its word.
        Assert.EndsWith("hinausgeht", ev.Notes);
        Assert.Equal(new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc), ev.Start.ToUniversalTime());

        var edited = From(ev, Ics);
        edited.Summary = "Standup neu";
        edited.Location = "Raum 3";
        // Patch edits the original text. The asserts below check that LOCATION is added, that no
        // blank line appears and that foreign lines survive; because the source had no SEQUENCE,
        // SEQUENCE:1 is written.
        string patched = ICal.Patch(Ics, edited);
        Assert.Contains("SUMMARY:Standup neu", patched);
        Assert.Contains("LOCATION:Raum 3", patched);
        Assert.DoesNotContain("\r\n\r\n", patched);
        Assert.Contains("X-FREMD:bleibt", patched);
        Assert.Contains("DESCRIPTION:Erinnerung", patched);
        Assert.Contains("X-WR-CALNAME:Team", patched);
        Assert.Contains("SEQUENCE:1", patched);

        // The Wednesday 7 January instance; the override and the exclusion are keyed by this
        // original start, not by the moved one.
        var occurrence = new DateTime(2026, 1, 7, 9, 0, 0, DateTimeKind.Utc);
        var moved = edited.Copy();
        moved.Summary = "Verschoben";
        moved.Start = occurrence.AddHours(2);
        moved.End = occurrence.AddHours(3);
        string withOverride = ICal.UpsertOverride(patched, occurrence, moved);
        var overrides = ICal.Overrides(withOverride);
        Assert.Single(overrides);
        Assert.Equal("Verschoben", overrides[0].Instance.Summary);
        // Repeating the upsert still leaves one override, and Parse keeps returning the master's
        // summary.
        Assert.Single(ICal.Overrides(ICal.UpsertOverride(withOverride, occurrence, moved)));
        Assert.Equal("Standup neu", ICal.Parse(withOverride)!.Summary);

        // Excluding the date also removes its override; six dates minus 7 January leave five in
        // the window.
        string excluded = ICal.AddExDate(withOverride, occurrence, false);
        Assert.Empty(ICal.Overrides(excluded));
        var series = From(ICal.Parse(excluded)!, excluded);
        var dates = Recurrence.Occurrences(series, new DateTime(2026, 1, 1), new DateTime(2026, 3, 1));
        Assert.Equal(5, dates.Count);
        Assert.DoesNotContain(dates, d => ICal.SameInstant(d, occurrence, false));
    }

    [Fact]
    public void BuildGivesAnEventThatParsesBack()
    {
        // Build must escape the comma in the summary and Parse must unescape it; Start, of
        // unspecified kind, must come back unchanged.
        var e = new CalEvent { Uid = "neu-1", Summary = "Zahnarzt, Termin", Location = "Praxis", Start = new DateTime(2026, 3, 2, 14, 0, 0), End = new DateTime(2026, 3, 2, 15, 0, 0) };
        string ics = ICal.Build(e);
        Assert.Contains("BEGIN:VCALENDAR", ics);
        var back = ICal.Parse(ics)!;
        Assert.Equal(("neu-1", "Zahnarzt, Termin", "Praxis"), (back.Uid, back.Summary, back.Location));
        Assert.Equal(e.Start, back.Start);
        var allDay = ICal.Parse(ICal.Build(new CalEvent { Uid = "t", Summary = "Urlaub", AllDay = true, Start = new DateTime(2026, 8, 1), End = new DateTime(2026, 8, 3) }))!;
        Assert.True(allDay.AllDay);
        Assert.Equal(new DateTime(2026, 8, 1), allDay.Start.Date);
    }

    [Fact]
    public void RecurrenceRules()
    {
        // Rules start on Monday 5 January 2026 at 09:00 unless another start is given.
        var start = new DateTime(2026, 1, 5, 9, 0, 0);   // Montag
        CalEvent Rule(string rrule, DateTime? s = null, string raw = "") => new() { Start = s ?? start, End = (s ?? start).AddHours(1), Rrule = rrule, RawIcs = raw };
        var window = (new DateTime(2026, 1, 1), new DateTime(2027, 1, 1));

        var weekly = Recurrence.Occurrences(Rule("FREQ=WEEKLY;BYDAY=MO,FR;COUNT=4"), window.Item1, window.Item2);
        Assert.Equal(new[] { 5, 9, 12, 16 }, weekly.Select(d => d.Day));

        // BYDAY on a DAILY rule skips the weekend of the 10th and 11th, so the sixth date is
        // Monday the 12th.
        var weekdays = Recurrence.Occurrences(Rule("FREQ=DAILY;BYDAY=MO,TU,WE,TH,FR;COUNT=6"), window.Item1, window.Item2);
        Assert.Equal(new[] { 5, 6, 7, 8, 9, 12 }, weekdays.Select(d => d.Day));

        var until = Recurrence.Occurrences(Rule("FREQ=DAILY;UNTIL=20260108T235959Z"), window.Item1, window.Item2);
        Assert.Equal(4, until.Count);

        // -1FR is the last Friday of the month. February 2026 has 28 days, which gives the 27th,
        // and March 31 is a Tuesday, which gives the 27th again.
        var lastFriday = Recurrence.Occurrences(Rule("FREQ=MONTHLY;BYDAY=-1FR;COUNT=3", new DateTime(2026, 1, 30, 18, 0, 0)), window.Item1, window.Item2);
        Assert.Equal(new[] { new DateTime(2026, 1, 30, 18, 0, 0), new DateTime(2026, 2, 27, 18, 0, 0), new DateTime(2026, 3, 27, 18, 0, 0) }, lastFriday);

        // The EXDATE matches 09:00 on the 6th and drops the middle of three daily dates.
        var ex = Recurrence.Occurrences(Rule("FREQ=DAILY;COUNT=3", raw: "EXDATE:20260106T090000\r\n"), window.Item1, window.Item2);
        Assert.Equal(new[] { 5, 7 }, ex.Select(d => d.Day));

        // COUNT counts from the series start, not from the window.
        var late = Recurrence.Occurrences(Rule("FREQ=DAILY;COUNT=3"), new DateTime(2026, 1, 6), window.Item2);
        // The series still holds the 5th, 6th and 7th; a window starting on the 6th shows only the
        // last two.
        Assert.Equal(2, late.Count);
        // An empty RRULE yields no dates.
        Assert.Empty(Recurrence.Occurrences(Rule(""), window.Item1, window.Item2));
    }

    [Fact]
    public void VTimeZoneHasStandardAndDaylight()
    {
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        // In June Berlin is on summer time with offset +0200, and both DAYLIGHT and STANDARD
        // blocks are emitted.
        var lines = VTimeZone.Build(berlin, new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal("BEGIN:VTIMEZONE", lines[0]);
        Assert.Contains("TZID:Europe/Berlin", lines);
        Assert.Contains("BEGIN:DAYLIGHT", lines);
        Assert.Contains("BEGIN:STANDARD", lines);
        Assert.Contains("TZOFFSETTO:+0200", lines);
        Assert.Equal("END:VTIMEZONE", lines[^1]);
        var utc = VTimeZone.Build(TimeZoneInfo.Utc, DateTime.UtcNow);
        // A zone with no daylight saving gives exactly one STANDARD block.
        Assert.Single(utc, l => l == "BEGIN:STANDARD");
    }

    [Fact]
    public void MultiStatusGivesCalendarsAndEvents()
    {
        const string xml = """
            <?xml version="1.0"?>
            <d:multistatus xmlns:d="DAV:" xmlns:c="urn:ietf:params:xml:ns:caldav" xmlns:cs="http://calendarserver.org/ns/" xmlns:i="http://apple.com/ns/ical/">
              <d:response><d:href>/cal/anna/work/</d:href>
                <d:propstat><d:prop><d:displayname>Arbeit</d:displayname><d:resourcetype><d:collection/><c:calendar/></d:resourcetype>
                  <cs:getctag>42</cs:getctag><i:calendar-color>#FF2D78FF</i:calendar-color>
                  <c:supported-calendar-component-set><c:comp name="VEVENT"/></c:supported-calendar-component-set>
                  <d:current-user-privilege-set><d:privilege><d:write/></d:privilege></d:current-user-privilege-set>
                </d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response>
              <d:response><d:href>/cal/anna/work/e1.ics</d:href>
                <d:propstat><d:prop><d:getetag>"e-1"</d:getetag><c:calendar-data>BEGIN:VCALENDAR
            END:VCALENDAR
            </c:calendar-data></d:prop></d:propstat></d:response>
            </d:multistatus>
            """;
        var r = MultiStatusParser.Parse(xml);
        Assert.Equal(2, r.Count);
        // The first response is a calendar collection for VEVENT; Privileges holds the privilege
        // element's local name.
        Assert.True(r[0].IsCalendar);
        Assert.True(r[0].SupportsVEvent);
        Assert.Equal(("Arbeit", "42", "/cal/anna/work/"), (r[0].DisplayName, r[0].Ctag, r[0].Href));
        Assert.Contains("write", r[0].Privileges);
        // The ETag keeps its quotes.
        Assert.Equal("\"e-1\"", r[1].Etag);
        Assert.StartsWith("BEGIN:VCALENDAR", r[1].CalendarData.TrimStart());
    }
}
