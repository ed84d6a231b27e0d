/*
 * Turns a list of "hh:mm" strings into a sorted set of distinct daily times and finds the next of
 * those times after a given moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Services
{
    public class AutoLoadSchedule
    {
        private readonly List<TimeSpan> times;

        public AutoLoadSchedule(IEnumerable<string> times)
        {
            // Null, blank or badly formed entries are dropped, and duplicates are merged, before
            // the list is sorted ascending.
            this.times = (times ?? Enumerable.Empty<string>())
                .Select(t => TimeSpan.TryParseExact((t ?? "").Trim(),
                    @"hh\:mm", CultureInfo.InvariantCulture, out var ts) ? ts : (TimeSpan?)null)
                .Where(t => t != null)
                .Select(t => t.Value)
                .Distinct()
                .OrderBy(t => t)
                .ToList();
        }

        public bool Any => times.Count > 0;

        public override string ToString() => string.Join(", ", times.Select(t => t.ToString(@"hh\:mm")));

        public DateTime Next(DateTime now)
        {
            foreach (var t in times)
            {
                var candidate = now.Date + t;
                // The comparison is strict, so at exactly 14:00 a 14:00 slot is skipped and the
                // next later time is used.
                if (candidate > now) return candidate;
            }
            // This runs when every time today is at or before now: times 08:00 and 14:00 at 15:30
            // give 08:00 tomorrow. An empty list makes times[0] throw ArgumentOutOfRangeException.
            return now.Date.AddDays(1) + times[0];
        }
    }
}
