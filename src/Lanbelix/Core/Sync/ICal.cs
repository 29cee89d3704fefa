using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Lanbelix.Core.Model;

namespace Lanbelix.Core.Sync;

/// <summary>iCalendar. Editing rides on a handful of properties - reading and writing that subset re-generates the file on every write, wiping what it does not understand: categories, alarms, attendees, extensions. This one edits in place instead: unfold, change the lines that differ, write back the rest.</summary>
public static class ICal
{
    public sealed class Event
    {
        /// <summary>
        /// The Uid stays empty when the component has no UID line, and the parser treats that as no
        /// event at all.
        /// </summary>
        public string Uid = "", Summary = "";
        public DateTime Start = DateTime.Now, End = DateTime.Now;
        public bool AllDay;
        public string Location = "", Notes = "", Rrule = "";
        public DateTime? RecurrenceId;
        public DateTime LastModified = DateTime.Now;
    }

    /// <summary>RFC 5545 lets long lines fold onto the next starting with a space or tab. Undo that before parsing, or whichever property happens to be long - DESCRIPTION, nearly always - loses the continuation.</summary>
    public static List<string> Unfold(string text)
    {
        var @out = new List<string>();
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            // A continuation line loses only its first whitespace character. A line that starts
            // with whitespace before any line has been added is kept as its own line.
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && @out.Count > 0) @out[^1] += line[1..];
            else @out.Add(line);
        }
        return @out;
    }

    /// <summary>Fold at 75 octets, not characters: the limit is in bytes.</summary>
    public static string Fold(string line)
    {
        // UTF-8 byte count, so a line of 60 accented letters (120 bytes) is folded even though it
        // has fewer than 75 characters.
        if (Encoding.UTF8.GetByteCount(line) <= 75) return line;
        var sb = new StringBuilder();
        var cur = new StringBuilder();
        int curBytes = 0;
        foreach (char c in line)
        {
            // Each char is counted alone, so a surrogate pair counts 3 bytes per half. The pair
            // can also land on both sides of a fold.
            int b = Encoding.UTF8.GetByteCount(c.ToString());
            // The first segment may hold 75 bytes. Each later one holds 74, so that with its
            // leading space it also totals 75.
            int limit = sb.Length == 0 ? 75 : 74; // the folded ones lose a byte to the leading space
            if (curBytes + b > limit) { if (sb.Length > 0) sb.Append("\r\n "); sb.Append(cur); cur.Clear(); curBytes = 0; }
            cur.Append(c); curBytes += b;
        }
        if (cur.Length > 0) { if (sb.Length > 0) sb.Append("\r\n "); sb.Append(cur); }
        return sb.ToString();
    }

    public sealed class Prop
    {
        public string Name = "", Value = "";
        public Dictionary<string, string> Params = new();
    }

    /// <summary>Split NAME;params:value at the first colon that is not inside a quoted parameter. TZID=\"A:B\" carries the delimiter - splitting there truncates every DTSTART it touches.</summary>
    public static Prop? ParseProp(string line)
    {
        bool q = false;
        int split = -1;
        for (int i = 0; i < line.Length; i++)
        {
            // The quote toggles the state, so a colon between quotes never splits. An unbalanced
            // quote means no colon after it splits, and the line is rejected.
            if (line[i] == '"') q = !q;
            else if (line[i] == ':' && !q) { split = i; break; }
        }
        if (split < 0) return null;

        string head = line[..split];
        string value = line[(split + 1)..];
        var parts = head.Split(';');
        if (parts.Length == 0) return null;
        var p = new Prop { Name = parts[0].ToUpperInvariant(), Value = value };
        foreach (string param in parts.Skip(1))
        {
            int eq = param.IndexOf('=');
            // A parameter without '=' is dropped. A repeated name keeps its last value, and
            // surrounding quotes are stripped.
            if (eq >= 0) p.Params[param[..eq].ToUpperInvariant()] = param[(eq + 1)..].Trim('"');
        }
        return p;
    }

    public static string Unescape(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\')
            {
                // A trailing lone backslash is dropped. An unknown escape keeps only the escaped
                // character, so "\x" reads as "x".
                if (++i >= s.Length) break;
                sb.Append(s[i] switch { 'n' or 'N' => '\n', '\\' => '\\', ';' => ';', ',' => ',', var o => o });
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    public static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case ';': sb.Append("\\;"); break;
                case ',': sb.Append("\\,"); break;
                // A CR is not escaped. Only LF turns into \n.
                case '\n': sb.Append("\\n"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Wall time plus whether it carries no time at all - the latter is what makes an event all-day. The TZID parameter is resolved; guessing the local zone instead shifts a New York meeting by the difference.</summary>
    public static (DateTime Value, bool AllDay) ParseDate(string value, Dictionary<string, string>? parameters = null)
    {
        string v = value.Trim();
        int? At(int from, int len) => from + len <= v.Length && int.TryParse(v.AsSpan(from, len), out int r) ? r : null;
        parameters ??= new Dictionary<string, string>();
        // Date-only is true under VALUE=DATE, or for any eight-character value without a T, such
        // as 20240301.
        bool dateOnly = parameters.TryGetValue("VALUE", out var vt) && vt.ToUpperInvariant() == "DATE" || (v.Length == 8 && !v.Contains('T'));
        int? yr = At(0, 4), mo = At(4, 2), dy = At(6, 2);
        // An unreadable year, month or day falls back to the current time instead of failing.
        if (yr == null || mo == null || dy == null) return (DateTime.Now, dateOnly);
        // An impossible date, such as month 13, also falls back to now rather than throwing.
        if (dateOnly) { try { return (new DateTime(yr!.Value, mo!.Value, dy!.Value, 0, 0, 0, DateTimeKind.Local), true); } catch (ArgumentOutOfRangeException) { return (DateTime.Now, true); } }

        // Missing time digits read as zero, so "20240301T" is midnight.
        int h = At(9, 2) ?? 0, mi = At(11, 2) ?? 0, se = At(13, 2) ?? 0;
        DateTime dt;
        try { dt = new DateTime(yr!.Value, mo!.Value, dy!.Value, h, mi, se, DateTimeKind.Unspecified); }
        catch (ArgumentOutOfRangeException) { return (DateTime.Now, false); }
        // A trailing Z is UTC and is converted to local time. The kind is set first so ToLocalTime
        // does not treat it as local already.
        if (v.EndsWith("Z")) return (DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime(), false);
        // A TZID this system does not know falls through to local time instead of failing.
        if (parameters.TryGetValue("TZID", out var tzid) && FindZone(tzid) is { } zone) return (TimeZoneInfo.ConvertTime(dt, zone, TimeZoneInfo.Local), false);
        return (DateTime.SpecifyKind(dt, DateTimeKind.Local), false);
    }

    /// <summary>The system zone with that id, or null where it is unknown here.</summary>
    public static TimeZoneInfo? FindZone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    public static string FormatUtc(DateTime date) => (date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime()).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
    public static string FormatDate(DateTime date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    public static string FormatLocal(DateTime date, TimeZoneInfo tz) => TimeZoneInfo.ConvertTimeFromUtc(date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime(), tz).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);

    /// <summary>Top-level lines (blank ones dropped), components (nested ones such as VALARM stay inside their parent - depth is counted so their END does not close it), and the END:VCALENDAR lines.</summary>
    public static (List<string> head, List<Component> comps, List<string> tail) SplitComponents(string ics)
    {
        var head = new List<string>();
        var tail = new List<string>();
        var comps = new List<Component>();
        List<string>? current = null;
        string name = "";
        int depth = 0;
        foreach (string line in Unfold(ics))
        {
            var u = line.ToUpperInvariant();
            if (current == null)
            {
                // Only the first BEGIN at the top level opens a component. BEGIN:VCALENDAR itself
                // stays in the head.
                if (u.StartsWith("BEGIN:") && u != "BEGIN:VCALENDAR")
                {
                    name = line["BEGIN:".Length..];
                    current = new List<string> { line };
                    depth = 0;
                }
                else if (u.StartsWith("END:VCALENDAR")) tail.Add(line);
                else if (line.Length > 0) head.Add(line);
            }
            else
            {
                current.Add(line);
                // A nested BEGIN raises the depth, so the END of a VALARM closes the alarm and not
                // the VEVENT.
                if (u.StartsWith("BEGIN:")) depth++;
                else if (u.StartsWith("END:"))
                {
                    // An unterminated last component is never added, so its lines vanish on
                    // reassembly.
                    if (depth == 0) { comps.Add(new Component { Name = name.ToUpperInvariant(), Lines = current }); current = null; }
                    else depth--;
                }
            }
        }
        return (head, comps, tail);
    }

    public sealed class Component
    {
        public string Name = "";
        public List<string> Lines = new();
    }

    /// <summary>Head, components and tail joined back together, folded, CRLF-terminated.</summary>
    static string Assemble(List<string> head, List<Component> comps, List<string> tail) =>
        string.Join("\r\n", head.Concat(comps.SelectMany(c => c.Lines)).Concat(tail).Select(Fold)) + "\r\n";

    /// <summary>The master event (no RECURRENCE-ID), with default end where none is given.</summary>
    public static Event? Parse(string ics)
    {
        var events = SplitComponents(ics).comps.Where(c => c.Name == "VEVENT").ToList();
        if (events.Count == 0) return null;
        // If every VEVENT carries a RECURRENCE-ID, the first one is used as the master.
        return ParseVEvent((events.FirstOrDefault(c => !c.Lines.Any(l => l.ToUpperInvariant().StartsWith("RECURRENCE-ID"))) ?? events[0]).Lines);
    }

    /// <summary>Every single-instance override in the object, keyed by its RECURRENCE-ID. The master is not one; a VTODO is not one.</summary>
    public static List<(DateTime RecurrenceId, Event Instance)> Overrides(string ics)
    {
        var @out = new List<(DateTime, Event)>();
        foreach (var c in SplitComponents(ics).comps)
        {
            if (c.Name != "VEVENT") continue;
            if (ParseVEvent(c.Lines) is { RecurrenceId: { } r } o) @out.Add((r, o));
        }
        return @out;
    }

    static Event? ParseVEvent(List<string> lines)
    {
        var e = new Event();
        bool hasEnd = false;
        string? duration = null;
        int depth = 0;
        foreach (string line in lines)
        {
            var u = line.ToUpperInvariant();
            if (u.StartsWith("BEGIN:VEVENT")) continue;
            if (u.StartsWith("END:VEVENT")) break;
            // Properties inside a nested component, such as a VALARM's DESCRIPTION, must not
            // overwrite the event's fields.
            if (u.StartsWith("BEGIN:")) { depth++; continue; }
            if (u.StartsWith("END:")) { depth--; continue; }
            if (depth > 0) continue;
            if (ParseProp(line) is not { } p) continue;
            switch (p.Name)
            {
                case "UID": e.Uid = p.Value; break;
                case "SUMMARY": e.Summary = Unescape(p.Value); break;
                case "LOCATION": e.Location = Unescape(p.Value); break;
                case "DESCRIPTION": e.Notes = Unescape(p.Value); break;
                case "RRULE": e.Rrule = p.Value; break;
                case "DTSTART": (e.Start, e.AllDay) = ParseDate(p.Value, p.Params); break;
                case "DTEND": e.End = ParseDate(p.Value, p.Params).Value; hasEnd = true; break;
                case "DURATION": duration = p.Value; break;
                case "RECURRENCE-ID": e.RecurrenceId = ParseDate(p.Value, p.Params).Value; break;
                case "LAST-MODIFIED": e.LastModified = ParseDate(p.Value, p.Params).Value; break;
            }
        }
        // A VEVENT without UID yields null, and Overrides and the master lookups skip it.
        if (e.Uid.Length == 0) return null;
        if (!hasEnd)
        {
            // A DTEND always wins over a DURATION. With neither, the default is one day for
            // all-day events and one hour otherwise.
            if (duration != null && ParseDuration(duration) is { } sec) e.End = e.Start.AddSeconds(sec);
            else if (e.AllDay) e.End = e.Start.AddSeconds(86400);
            else e.End = e.Start.AddSeconds(3600);
        }
        return e;
    }

    /// <summary>DURATION:PT1H30M, optionally signed, in seconds; M before the T counts as a 30-day month. Null where it does not start with P.</summary>
    public static double? ParseDuration(string s)
    {
        string v = s.Trim();
        double sign = 1;
        if (v.StartsWith("-")) { sign = -1; v = v[1..]; }
        else if (v.StartsWith("+")) v = v[1..];
        if (!v.StartsWith("P")) return null;
        v = v[1..];
        double total = 0;
        bool time = false;
        var num = new StringBuilder();
        foreach (char c in v)
        {
            if (c == 'T') { time = true; continue; }
            if (char.IsDigit(c)) { num.Append(c); continue; }
            // A designator with no digits before it counts as zero.
            double n = double.TryParse(num.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out double dn) ? dn : 0;
            num.Clear();
            total += c switch
            {
                'W' => n * 7 * 86400,
                'D' => n * 86400,
                'H' => n * 3600,
                'M' => time ? n * 60 : n * 86400 * 30,
                'S' => n,
                _ => 0,
            };
        }
        return sign * total;
    }

    /// <summary>New single event, CRLF-folded. A timed event carries the local zone and its VTIMEZONE; UTC events don't need one.</summary>
    public static string Build(CalEvent e)
    {
        var zone = TimeZoneInfo.Local;
        // A zone that is already UTC needs no TZID, because times are then written with a Z.
        string? tzid = !e.AllDay && zone.Id != "UTC" ? zone.Id : null;
        var L = new List<string> { "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Example Works//Lanbelix//EN" };
        // The VTIMEZONE goes before the VEVENT and is skipped when the local id cannot be resolved
        // by FindZone.
        if (tzid != null && FindZone(tzid) is { } z) L.AddRange(VTimeZone.Build(z, e.Start));
        L.Add("BEGIN:VEVENT");
        L.Add("UID:" + e.Uid);
        L.Add("DTSTAMP:" + FormatUtc(DateTime.UtcNow));
        L.Add(DtLine("DTSTART", e.Start, e.AllDay, tzid));
        L.Add(DtLine("DTEND", e.End, e.AllDay, tzid));
        L.Add("SUMMARY:" + Escape(e.Summary));
        if (e.Location.Length > 0) L.Add("LOCATION:" + Escape(e.Location));
        if (e.Notes.Length > 0) L.Add("DESCRIPTION:" + Escape(e.Notes));
        if (e.Rrule.Length > 0) L.Add("RRULE:" + e.Rrule);
        L.Add("LAST-MODIFIED:" + FormatUtc(DateTime.UtcNow));
        L.Add("END:VEVENT");
        L.Add("END:VCALENDAR");
        return string.Join("\r\n", L.Select(Fold)) + "\r\n";
    }

    static string DtLine(string name, DateTime date, bool allDay, string? tzid)
    {
        if (allDay) return name + ";VALUE=DATE:" + FormatDate(date);
        // An unresolvable zone id falls back to UTC form, so no TZID is written without a time
        // that matches it.
        if (tzid is { } z && z != "UTC" && FindZone(z) is { } zone) return $"{name};TZID={z}:{FormatLocal(date, zone)}";
        return name + ":" + FormatUtc(date);
    }

    /// <summary>The TZID of the first DTSTART that carries one.</summary>
    static string? OriginalTzid(List<string> lines)
    {
        foreach (string line in lines.Where(l => l.ToUpperInvariant().StartsWith("DTSTART")))
            if (ParseProp(line) is { } p && p.Params.TryGetValue("TZID", out var tz)) return tz;
        return null;
    }

    /// <summary>Edit a file we did not write. The master event is patched in place; RRULE, EXDATE, VALARM, categories and any other extension ride through untouched. Everything else in the file - overrides, VTODO, VJOURNAL, free/busy and any future type alike - survives too.</summary>
    public static string Patch(string raw, CalEvent e)
    {
        // The check is case-sensitive, so a file with only lowercase "begin:vevent" is rebuilt
        // from scratch.
        if (!raw.Contains("BEGIN:VEVENT")) return Build(e);
        var (head, comps, tail) = SplitComponents(raw);

        int? master = MasterIndex(comps);
        if (master == null) return Build(e);

        // The master's own TZID is reused, so edited times stay in the zone the file already
        // declared.
        string? tzid = e.AllDay ? null : OriginalTzid(comps[master.Value].Lines);
        comps[master.Value].Lines = PatchVEvent(comps[master.Value].Lines, e, tzid);

        return Assemble(head, comps, tail);
    }

    /// <summary>The master: the first VEVENT that is not an override, else the first VEVENT.</summary>
    static int? MasterIndex(List<Component> comps)
    {
        var events = comps.Select((c, i) => (c, i)).Where(x => x.c.Name == "VEVENT").ToList();
        if (events.Count == 0) return null;
        // The first search only tests whether a non-override exists. A tuple default has a null c,
        // so that test tells "none found" apart from a found one.
        return events.FirstOrDefault(x => !x.c.Lines.Any(l => l.ToUpperInvariant().StartsWith("RECURRENCE-ID"))).c != null
            ? events.First(x => !x.c.Lines.Any(l => l.ToUpperInvariant().StartsWith("RECURRENCE-ID"))).i
            : events[0].i;
    }

    /// <summary>Walks the component so BEGIN/END inside it (VALARM) do not end the walk early.</summary>
    static List<string> PatchVEvent(List<string> lines, CalEvent e, string? tzid)
    {
        var @out = new List<string>();
        var handled = new HashSet<string>();
        bool sequenced = false;
        int d = 0;
        foreach (string line in lines)
        {
            var u = line.ToUpperInvariant();
            if (u.StartsWith("BEGIN:VEVENT")) { @out.Add(line); continue; }
            if (u.StartsWith("END:VEVENT"))
            {
                // These are appended only if the master lacked them. DTEND comes back even when a
                // DURATION was dropped, so the event keeps an end.
                foreach (string nm in new[] { "DTEND", "SUMMARY", "LOCATION", "DESCRIPTION", "LAST-MODIFIED" })
                    if (!handled.Contains(nm) && Replacement(nm, e, tzid) is { Length: > 0 } extra) @out.Add(extra);
                // A missing SEQUENCE starts at 1, and an unreadable one counts as 0, so it becomes
                // 1.
                if (!sequenced) @out.Add("SEQUENCE:1");
                @out.Add(line);
                continue;
            }
            if (u.StartsWith("BEGIN:")) { d++; @out.Add(line); continue; }
            if (u.StartsWith("END:")) { d--; @out.Add(line); continue; }
            // Only top-level properties are replaced, so a VALARM's SUMMARY or DESCRIPTION is kept
            // as it is.
            if (d == 0 && ParseProp(line) is { } p)
            {
                if (p.Name == "SEQUENCE") { @out.Add($"SEQUENCE:{(int.TryParse(p.Value, out int seq) ? seq : 0) + 1}"); sequenced = true; continue; }
                string? alt = Replacement(p.Name, e, tzid);
                if (alt == null) { @out.Add(line); continue; }
                handled.Add(p.Name);
                // An empty replacement removes the line but still marks it handled, so it is not
                // re-added at END.
                if (alt.Length > 0) @out.Add(alt);
                continue;
            }
            @out.Add(line);
        }
        return @out;
    }

    /// <summary>Write one instance of a recurring event as an override: a VEVENT in the same file carrying the master's UID and a RECURRENCE-ID. <paramref name="recurrenceId"/> is the instance's original start.</summary>
    public static string UpsertOverride(string raw, DateTime recurrenceId, CalEvent e)
    {
        var (head, comps, tail) = SplitComponents(raw);
        int? masterIdx = MasterIndex(comps);
        // Without a master, or with one lacking UID, the raw text is returned unchanged.
        if (masterIdx == null) return raw;
        var master = ParseVEvent(comps[masterIdx.Value].Lines);
        if (master == null) return raw;

        var lines = BuildOverride(master.Uid, recurrenceId, master.AllDay, master.AllDay ? null : OriginalTzid(comps[masterIdx.Value].Lines), e);
        // an earlier override of the same instance is replaced, not kept beside the new one
        comps.RemoveAll(c => c.Name == "VEVENT" && ParseVEvent(c.Lines)?.RecurrenceId is { } r && SameInstant(r, recurrenceId, master.AllDay));
        comps.Add(new Component { Name = "VEVENT", Lines = lines });
        return Assemble(head, comps, tail);
    }

    static List<string> BuildOverride(string uid, DateTime recurrenceId, bool masterAllDay, string? masterTzid, CalEvent e)
    {
        // The override's own times follow e; the RECURRENCE-ID is written in the master's form and zone.
        string? tzid = e.AllDay ? null : masterTzid ?? TimeZoneInfo.Local.Id;
        return new List<string>
        {
            "BEGIN:VEVENT", "UID:" + uid, DtLine("RECURRENCE-ID", recurrenceId, masterAllDay, masterTzid),
            "DTSTAMP:" + FormatUtc(DateTime.UtcNow),
            DtLine("DTSTART", e.Start, e.AllDay, tzid), DtLine("DTEND", e.End, e.AllDay, tzid), "SUMMARY:" + Escape(e.Summary),
        }.Concat(e.Location.Length > 0 ? new[] { "LOCATION:" + Escape(e.Location) } : Array.Empty<string>())
         .Concat(e.Notes.Length > 0 ? new[] { "DESCRIPTION:" + Escape(e.Notes) } : Array.Empty<string>())
         .Concat(new[] { "SEQUENCE:1", "LAST-MODIFIED:" + FormatUtc(DateTime.UtcNow), "END:VEVENT" }).ToList();
    }

    /// <summary>Exclude one occurrence: an EXDATE on the master, and any override of that instance is removed.</summary>
    public static string AddExDate(string raw, DateTime occurrence, bool allDay)
    {
        var (head, comps, tail) = SplitComponents(raw);
        int? masterIdx = MasterIndex(comps);
        if (masterIdx == null) return raw;
        var master = ParseVEvent(comps[masterIdx.Value].Lines);
        if (master == null) return raw;
        string? tzid = master.AllDay ? null : OriginalTzid(comps[masterIdx.Value].Lines);
        // If the zone is unknown here, the EXDATE is written in UTC instead.
        string ex = allDay ? "EXDATE;VALUE=DATE:" + FormatDate(occurrence)
                  : tzid is { } z && FindZone(z) is var zone && zone != null ? $"EXDATE;TZID={z}:{FormatLocal(occurrence, zone)}"
                  : "EXDATE:" + FormatUtc(occurrence);
        // A master without END:VEVENT gets no EXDATE, but matching overrides are still removed.
        int end = comps[masterIdx.Value].Lines.FindIndex(l => l.ToUpperInvariant().StartsWith("END:VEVENT"));
        if (end >= 0) comps[masterIdx.Value].Lines.Insert(end, ex);
        comps.RemoveAll(c => c.Name == "VEVENT" && ParseVEvent(c.Lines)?.RecurrenceId is { } r && SameInstant(r, occurrence, master.AllDay));
        return Assemble(head, comps, tail);
    }

    /// <summary>One minute for a timed event, half a day for all-day.</summary>
    public static bool SameInstant(DateTime a, DateTime b, bool allDay) => Math.Abs((a - b).TotalSeconds) < (allDay ? 12 * 3600 : 60);

    /// <summary>The property's new line, empty to drop it, or null to leave that line untouched.</summary>
    static string? Replacement(string name, CalEvent e, string? tzid) => name switch
    {
        "SUMMARY" => "SUMMARY:" + Escape(e.Summary),
        "LOCATION" => e.Location.Length == 0 ? "" : "LOCATION:" + Escape(e.Location),
        "DESCRIPTION" => e.Notes.Length == 0 ? "" : "DESCRIPTION:" + Escape(e.Notes),
        "DTSTART" => DtLine("DTSTART", e.Start, e.AllDay, tzid),
        "DTEND" => DtLine("DTEND", e.End, e.AllDay, tzid),
        "DURATION" => "", // would contradict DTEND
        "DTSTAMP" => "DTSTAMP:" + FormatUtc(DateTime.UtcNow),
        "LAST-MODIFIED" => "LAST-MODIFIED:" + FormatUtc(DateTime.UtcNow),
        _ => null,
    };
}
