using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Common.Helpers
{
    public static class RecurrenceExpander
    {
        /// <summary>
        /// Occurrence starts of the RRULE in a stored raw rule string (other components such as
        /// EXDATE are ignored). FREQ DAILY/WEEKLY/MONTHLY/YEARLY with INTERVAL, COUNT and UNTIL;
        /// COUNT counts from the series start. Yields the starts inside [from, to], at most max.
        /// An unknown FREQ gives the series start alone.
        /// </summary>
        public static IEnumerable<DateTime> Expand(string rule, DateTime start, DateTime from, DateTime to, int max)
        {
            var match = Regex.Match(rule ?? "", @"RRULE:(.*?)(?=;(?:RDATE|EXDATE|EXRULE)|$)");
            if (!match.Success) yield break;

            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in match.Groups[1].Value.Split(';'))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2) parts[kv[0].Trim()] = kv[1].Trim();
            }

            parts.TryGetValue("FREQ", out var freq);
            int interval = parts.TryGetValue("INTERVAL", out var i) && int.TryParse(i, out var iv) && iv > 0 ? iv : 1;
            int? count = parts.TryGetValue("COUNT", out var c) && int.TryParse(c, out var cv) ? cv : null;
            DateTime until = parts.TryGetValue("UNTIL", out var u) ? ParseUntil(u) : DateTime.MaxValue;

            Func<int, DateTime>? step = freq?.ToUpperInvariant() switch
            {
                "DAILY" => n => start.AddDays((double)n * interval),
                "WEEKLY" => n => start.AddDays(7.0 * n * interval),
                "MONTHLY" => n => start.AddMonths(n * interval),
                "YEARLY" => n => start.AddYears(n * interval),
                _ => null
            };

            int yielded = 0;
            for (int n = 0; yielded < max && (count == null || n < count); n++)
            {
                DateTime occurrence;
                try { occurrence = step == null ? start : step(n); }
                catch (ArgumentOutOfRangeException) { yield break; }

                if (occurrence > to || occurrence > until) yield break;
                if (occurrence >= from)
                {
                    yielded++;
                    yield return occurrence;
                }
                if (step == null) yield break;
            }
        }

        /// <summary>"20271111T145959Z" is UTC, shown in local time; "20271111" lasts the whole day.</summary>
        private static DateTime ParseUntil(string value)
        {
            if (DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
                return utc.ToLocalTime();
            if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date.AddDays(1).AddTicks(-1);
            return DateTime.MaxValue;
        }
    }
}
