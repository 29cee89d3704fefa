/*
 * Writes the VTIMEZONE lines for a .NET time zone around a given instant. Build searches from 370
 * days before that instant to 400 days after it for at most two offset changes. Each change is
 * found by NextTransition and rendered by Observance as a STANDARD or DAYLIGHT block with a yearly
 * RRULE. When no change is found, a single fixed STANDARD block is written instead.
 */
using System.Globalization;

namespace Lanbelix.Core.Sync;

/// <summary>
/// Serialisiert eine .NET-Zeitzone in ein VTIMEZONE-Observance-Set
/// (RFC 5545 §3.6.5) mit den Übergängen rund um den Bezugszeitpunkt.
/// Ohne Übergänge entsteht ein einzelner STANDARD-Block.
/// </summary>
public static class VTimeZone
{
    public static List<string> Build(TimeZoneInfo tz, DateTime around)
    {
        var lines = new List<string> { "BEGIN:VTIMEZONE", "TZID:" + tz.Id };

        // Local and unspecified times are converted to UTC, since every offset lookup below takes
        // UTC instants.
        var utcAround = around.Kind == DateTimeKind.Utc ? around : around.ToUniversalTime();
        var horizon = utcAround.AddDays(400);
        var cursor = utcAround.AddDays(-370);
        var obs = new List<string>();
        for (int i = 0; i < 2; i++)
        {
            if (NextTransition(tz, cursor, horizon) is not { } t) break;
            obs.AddRange(Observance(tz, t));
            // Moving the cursor one minute past the transition lets the next search find the
            // following change instead of the same one.
            cursor = t.AddMinutes(1);
        }
        if (obs.Count == 0)
        {
            // For a zone without changes, TZOFFSETFROM and TZOFFSETTO are equal and DTSTART is a
            // fixed value.
            int struct_ = (int)tz.GetUtcOffset(utcAround).TotalSeconds;
            obs = ["BEGIN:STANDARD", "TZOFFSETFROM:" + Offset(struct_),
                   "TZOFFSETTO:" + Offset(struct_), "TZNAME:" + Abbreviation(tz, utcAround),
                   "DTSTART:19700101T000000", "END:STANDARD"];
        }
        lines.AddRange(obs);
        lines.Add("END:VTIMEZONE");
        return lines;
    }

    /// Stundenweise gesucht, dann minutengenau eingegrenzt.
    private static DateTime? NextTransition(TimeZoneInfo tz, DateTime afterUtc, DateTime horizonUtc)
    {
        if (!tz.SupportsDaylightSavingTime) return null;
        var step = TimeSpan.FromHours(1);
        var offset = tz.GetUtcOffset(afterUtc);
        for (var p = afterUtc; p < horizonUtc; p += step)
        {
            var q = p + step;
            // Hour steps locate the hour containing a change, and the minute loop then finds the
            // first minute with a different offset. The comparison is always against the offset at
            // afterUtc, so only the first change is reported.
            if (tz.GetUtcOffset(q) == offset) continue;
            for (var t = p; t <= q; t += TimeSpan.FromMinutes(1))
                if (tz.GetUtcOffset(t) != offset) return t;
            return q;
        }
        return null;
    }

    private static List<string> Observance(TimeZoneInfo tz, DateTime transitionUtc)
    {
        int from = (int)tz.GetUtcOffset(transitionUtc.AddSeconds(-1)).TotalSeconds;
        int to = (int)tz.GetUtcOffset(transitionUtc.AddSeconds(1)).TotalSeconds;
        string kind = to > from ? "DAYLIGHT" : "STANDARD";
        // DTSTART is the local time before the change: a transition at 01:00 UTC with from =
        // +01:00 gives 02:00.
        var localStart = transitionUtc.AddSeconds(from);
        string dtstart = localStart.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        int dim = DateTime.DaysInMonth(localStart.Year, localStart.Month);
        string[] abbr = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

        // The BYDAY ordinal is -1 for a day within the month's last seven days, otherwise
        // (day-1)/7+1. Day 26 of a 31-day month gives -1, and day 10 gives 2.
        return [
            "BEGIN:" + kind,
            "TZOFFSETFROM:" + Offset(from),
            "TZOFFSETTO:" + Offset(to),
            "TZNAME:" + Abbreviation(tz, transitionUtc.AddSeconds(1), kind),
            "DTSTART:" + dtstart,
            $"RRULE:FREQ=YEARLY;BYMONTH={localStart.Month};BYDAY={(localStart.Day > dim - 7 ? -1 : (localStart.Day - 1) / 7 + 1)}{abbr[(int)localStart.DayOfWeek]}",
            "END:" + kind,
        ];
    }

    private static string Abbreviation(TimeZoneInfo tz, DateTime utc, string fallback = "STD")
    {
        // Observance passes its kind as fallback, so its name is always STANDARD or DAYLIGHT. The
        // fixed block gets STD, or DST if that instant falls in daylight time.
        if (!tz.IsDaylightSavingTime(utc)) return fallback;
        return fallback == "STD" ? "DST" : fallback;
    }

    public static string Offset(int seconds)
    {
        // Example: -18000 gives -0500 and 19800 gives +0530; leftover seconds are dropped.
        string sign = seconds < 0 ? "-" : "+";
        int abs = Math.Abs(seconds);
        return sign + (abs / 3600).ToString("D2") + ((abs % 3600) / 60).ToString("D2");
    }
}
