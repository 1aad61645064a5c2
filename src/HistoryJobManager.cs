/*
 * Splits an inclusive date range into calendar-month pieces, lazily yielding each piece's first
 * and last day, formatted like the inputs; a start after the end yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


internal sealed class HistoryJobManager {
    internal static IEnumerable<Tuple<string, string>> GetMonthRanges(string startDate, string endDate) {
        DateTime rangeStart = DateTime.ParseExact(startDate, StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture);
        DateTime lastDate = DateTime.ParseExact(endDate, StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture);
        while (rangeStart <= lastDate) {
            DateTime monthStart = new DateTime(rangeStart.Year, rangeStart.Month, 1);
            monthStart = monthStart.AddMonths(1);
            // The day before next month's first is this month's last, e.g. Jan 15 gives Feb 1,
            // then Jan 31.
            DateTime monthEnd = monthStart.AddDays(-1.0);
            // The final piece is clamped to the end date.
            DateTime rangeEnd = ((monthEnd < lastDate) ? monthEnd : lastDate);
            yield return Tuple.Create(rangeStart.ToString(StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture), rangeEnd.ToString(StringCache.Lookup(-1907452546), CultureInfo.InvariantCulture));
            rangeStart = rangeEnd.AddDays(1.0);
        }
    }
}
