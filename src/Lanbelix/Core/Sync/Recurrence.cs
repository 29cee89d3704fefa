/*
 * Expands an event's RRULE into the concrete start times that fall inside a window. Parse turns
 * the rule text into a Rule, and Occurrences then walks periods, with Advance computing each
 * period's start from the series start. ExpandPeriod turns a period into candidate dates via
 * Weekday, NthWeekday and SetDayOfMonth. Each candidate is checked against COUNT, UNTIL, the
 * window end and the EXDATE list read by ParseExDates. FastForwardPeriods lets series without
 * COUNT skip periods that lie wholly before the window.
 */
using System.Globalization;
using Lanbelix.Core.Model;

namespace Lanbelix.Core.Sync;

/// <summary>
/// Aufklappen von RRULE in konkrete Vorkommen: DAILY/WEEKLY/MONTHLY/
/// YEARLY mit INTERVAL, COUNT/UNTIL, BYDAY (auch ordinal: 1MO, -1FR)
/// und BYMONTHDAY. EXDATE wird abgezogen; die Werte werden aus dem
/// rohen, entfalteten ICS-Body gelesen (ParseExDates).
/// </summary>
public static class Recurrence
{
    /// <summary>
    /// limit caps the number of periods examined, not the number of results. Returns empty when the
    /// event has no rule or the rule lacks FREQ.
    /// </summary>
    public static List<DateTime> Occurrences(
        CalEvent e, DateTime windowStart, DateTime windowEnd, int limit = 1500)
    {
        if (e.Rrule.Length == 0 || Parse(e.Rrule) is not { } rule)
            return [];

        var baseStart = e.Start;
        var exdates = ParseExDates(e.RawIcs);
        var result = new List<DateTime>();
        int emitted = 0;
        int period = 0;

        // Example: MONTHLY, INTERVAL=2, start Jan 15, window from Jul 1. FastForwardPeriods gives
        // 6/2 = 3, and stepping one back gives period 2, so the loop starts at the May 15 period.
        if (rule.Count is null && windowStart > baseStart)
        {
            // Nur ohne COUNT überspringen — mit COUNT muss der
            // Periodenzähler von 0 an laufen.
            period = Math.Max(0, FastForwardPeriods(
                rule.Freq, rule.Interval, baseStart, windowStart) - 1);
        }

        for (int guard = 0; guard < limit; guard++, period++)
        {
            // Each period is computed from baseStart rather than from the previous period. So
            // MONTHLY from Jan 31, 2024 yields Feb 29 and then Mar 31, instead of a day that keeps
            // shrinking.
            var periodStart = Advance(baseStart, rule.Freq, period * rule.Interval);
            if (periodStart is not { } ps) break;  // Datumswelt verlassen
            // Dates within one period are sorted so that COUNT, UNTIL and the window end are
            // applied in time order.
            foreach (var d in ExpandPeriod(ps, rule).OrderBy(d => d))
            {
                if (d < baseStart) continue;          // vor Serienstart: nie
                // emitted counts every occurrence from the series start, including those before
                // the window and those removed by EXDATE, so COUNT limits the whole series.
                emitted++;
                if (rule.Count is { } c && emitted > c) return result;
                if (rule.Until is { } u && d > u) return result;
                if (d >= windowEnd) return result;
                if (d >= windowStart && !IsExcluded(d, exdates, e.AllDay))
                    result.Add(d);
            }
        }
        return result;
    }

    // ---------- Regel ----------

    public sealed class Rule
    {
        public string Freq = "DAILY";
        public int Interval = 1;
        public int? Count;
        public DateTime? Until;
        public List<string> ByDay = [];      // "MO", "1MO"
        public List<int> ByMonthDay = [];    // 1…31, negativ von hinten
    }

    public static Rule? Parse(string rrule)
    {
        var kv = new Dictionary<string, string>();
        foreach (string part in rrule.Split(';'))
        {
            int i = part.IndexOf('=');
            // Keys are uppercased but values are kept as given. A repeated key keeps its last
            // value, and parts without "=" or starting with it are ignored.
            if (i > 0) kv[part[..i].ToUpperInvariant()] = part[(i + 1)..];
        }
        if (!kv.TryGetValue("FREQ", out string? freq)) return null;

        var rule = new Rule { Freq = freq.ToUpperInvariant() };
        // An INTERVAL of 0 or below is raised to 1 so periods always advance.
        if (kv.TryGetValue("INTERVAL", out string? iv) && int.TryParse(iv, out int i2))
            rule.Interval = Math.Max(1, i2);
        if (kv.TryGetValue("COUNT", out string? cnt) && int.TryParse(cnt, out int c))
            rule.Count = c;
        if (kv.TryGetValue("UNTIL", out string? until))
            rule.Until = ICal.ParseDate(until, null).Item1;
        if (kv.TryGetValue("BYDAY", out string? bd))
            rule.ByDay = [.. bd.Split(',').Select(s => s.Trim().ToUpperInvariant())
                                    .Where(s => s.Length > 0)];
        if (kv.TryGetValue("BYMONTHDAY", out string? bmd))
            rule.ByMonthDay = [.. bmd.Split(',')
                .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d)
                    ? d : 0)
                .Where(d => d != 0)];
        return rule;
    }

    // ---------- Perioden ----------

    private static DateTime? Advance(DateTime date, string freq, int count)
    {
        // Dates beyond DateTime's range make the Add methods throw; returning null tells
        // Occurrences to stop.
        try
        {
            // Unknown frequencies fall back to daily steps.
            return freq switch
            {
                "DAILY" => date.AddDays(count),
                "WEEKLY" => date.AddDays(count * 7),
                "MONTHLY" => date.AddMonths(count),
                "YEARLY" => date.AddYears(count),
                _ => date.AddDays(count),
            };
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// Periodenindex, ab dem die Serie das Fenster erreichen kann.
    private static int FastForwardPeriods(string freq, int interval, DateTime from, DateTime to)
    {
        // MONTHLY and YEARLY count calendar boundaries, while DAILY and WEEKLY count whole elapsed
        // units. The result is floored to whole intervals, e.g. 10 weeks at INTERVAL=3 gives 3.
        int units = freq switch
        {
            "DAILY" => (int)(to - from).TotalDays,
            "WEEKLY" => (int)((to - from).TotalDays / 7),
            "MONTHLY" => (to.Year - from.Year) * 12 + to.Month - from.Month,
            "YEARLY" => to.Year - from.Year,
            _ => (int)(to - from).TotalDays,
        };
        return Math.Max(0, units / Math.Max(1, interval));
    }

    private static List<DateTime> ExpandPeriod(DateTime periodStart, Rule rule)
    {
        switch (rule.Freq)
        {
            case "WEEKLY" when rule.ByDay.Count > 0:
            {
                var days = new List<DateTime>();
                foreach (string token in rule.ByDay)
                {
                    if (Weekday(token) is not { } wd) continue;
                    // diff ranges from -6 to 6 relative to the period start's weekday. For
                    // example, a Wednesday start with MO gives -2, the Monday before; dates before
                    // the series start are dropped later in Occurrences.
                    int diff = wd - (int)periodStart.DayOfWeek;
                    days.Add(periodStart.AddDays(diff));
                }
                return days;
            }
            case "DAILY" when rule.ByDay.Count > 0:
                // BYDAY limits a daily series to the listed weekdays.
                return rule.ByDay.Any(t => Weekday(t) == (int)periodStart.DayOfWeek) ? [periodStart] : [];
            case "MONTHLY":
                // BYMONTHDAY takes precedence over BYDAY. Without either, the period start itself
                // is the only occurrence.
                if (rule.ByMonthDay.Count > 0)
                    return [.. rule.ByMonthDay.Select(d => SetDayOfMonth(d, periodStart))
                                              .Where(d => d is not null).Select(d => d!.Value)];
                if (rule.ByDay.Count > 0)
                    return [.. rule.ByDay.Select(t => NthWeekday(t, periodStart))
                                        .Where(d => d is not null).Select(d => d!.Value)];
                break;
        }
        return [periodStart];
    }

    /// "MO" → DayOfWeek; was nicht eindeutig passt → null.
    private static int? Weekday(string token)
    {
        if (token.Length < 2) return null;
        // Only the last two letters are matched, so the ordinal prefix in 1MO or -1FR is ignored
        // here.
        return token[^2..] switch
        {
            "SU" => (int)DayOfWeek.Sunday,
            "MO" => (int)DayOfWeek.Monday,
            "TU" => (int)DayOfWeek.Tuesday,
            "WE" => (int)DayOfWeek.Wednesday,
            "TH" => (int)DayOfWeek.Thursday,
            "FR" => (int)DayOfWeek.Friday,
            "SA" => (int)DayOfWeek.Saturday,
            _ => null,
        };
    }

    private static int? Ordinal(string token)
    {
        // Requires at least two characters, which NthWeekday ensures by checking Weekday first.
        // NumberStyles.Integer accepts a sign, so both -1 and +2 parse.
        string digits = token[..^2];
        return digits.Length > 0
            && int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
            ? n : null;
    }

    private static DateTime? NthWeekday(string token, DateTime reference)
    {
        if (Weekday(token) is not { } wd) return null;
        int days = DateTime.DaysInMonth(reference.Year, reference.Month);
        var all = new List<DateTime>();
        for (int d = 1; d <= days; d++)
        {
            // Hour and minute come from the period start; seconds are set to 0.
            var dt = new DateTime(reference.Year, reference.Month, d,
                reference.Hour, reference.Minute, 0, reference.Kind);
            if ((int)dt.DayOfWeek == wd) all.Add(dt);
        }
        if (all.Count == 0) return null;
        if (Ordinal(token) is not { } nth) return all[0];   // ohne Zahl: das erste
        // Example: in a month with five Fridays, -1FR gives index 5-1 = 4, the last one, and 2MO
        // gives index 1. 5MO in a month with four Mondays is out of range and yields null.
        int index = nth < 0 ? all.Count + nth : nth - 1;
        return index >= 0 && index < all.Count ? all[index] : null;
    }

    private static DateTime? SetDayOfMonth(int day, DateTime reference)
    {
        int days = DateTime.DaysInMonth(reference.Year, reference.Month);
        // Negative days count from the end: -1 in a 30-day month gives 30-1+1 = 30. Day 31 in that
        // month is rejected below, so that month produces no date.
        int d = day > 0 ? day : days + day + 1;
        if (d < 1 || d > days) return null;
        return new DateTime(reference.Year, reference.Month, d,
            reference.Hour, reference.Minute, reference.Second, reference.Kind);
    }

    // ---------- EXDATE ----------

    /// Liest EXDATE-Werte aus dem rohen, entfalteten ICS-Body.
    public static List<DateTime> ParseExDates(string ics)
    {
        var result = new List<DateTime>();
        // A cheap substring test before unfolding the whole body.
        if (!ics.Contains("EXDATE")) return result;
        foreach (string line in ICal.Unfold(ics))
        {
            // The prefix test also matches parameterised lines such as EXDATE;TZID=…. Each
            // comma-separated value becomes one date, parsed with that line's parameters.
            if (!line.ToUpperInvariant().StartsWith("EXDATE")) continue;
            var prop = ICal.ParseProp(line);
            if (prop is null) continue;
            foreach (string v in prop.Value.Split(','))
                result.Add(ICal.ParseDate(v, prop.Params).Item1);
        }
        return result;
    }

    private static bool IsExcluded(DateTime date, List<DateTime> exdates, bool allDay)
    {
        // All-day events match on the calendar date alone. Timed ones match when within 60 seconds
        // of an exclusion, absorbing small differences in seconds.
        return exdates.Any(x => allDay
            ? x.Date == date.Date
            : Math.Abs((x - date).TotalSeconds) < 60);
    }
}
