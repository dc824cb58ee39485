/*
 * Expands a compact repeat rule into the midnight-truncated dates it falls on within an inclusive
 * window, leaving out excluded dates. GetOccurrences parses the rule, asks
 * GetFirstOccurrenceOnOrAfter for the first date not before the window start, then steps with
 * NextOccurrence until it passes the window end. Monthly dates are always recomputed from the base
 * date by a month count rather than from the previous result. Because of this, a day clamped in a
 * short month (31st to 28th) does not carry into later months.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Weave.Utils
{
	public static class DateUtils
	{
		private enum RepeatKind
		{
			OneOff = 0,     // "0"
			Days = 1,       // "N"
			Months = 2,     // "NM"
			MonthsWithWeek = 3 // "NMk" where k in -5..-1 or 1..5
		}

		private struct ParsedRule
		{
			public RepeatKind Kind;
			public int DayInterval;    // for Days
			public int MonthInterval;  // for Months / MonthsWithWeek
			public int WeekOrdinal;    // for MonthsWithWeek: 1..5 or -1..-5 (negative means from end)
		}

		// ---------- Public API ----------

		public static IReadOnlyList<DateTime> GetOccurrences(
			string rule,
			DateTime baseDate,
			DateTime windowStart,
			DateTime windowEndInclusive,
			DateTime[] excludedDates,
			bool firstonly = false
			)
		{
			// An empty window returns before the rule is parsed, so an invalid rule raises no
			// error in that case.
			if (windowEndInclusive.Date < windowStart.Date)
				return Array.Empty<DateTime>();

			baseDate = baseDate.Date;
			windowStart = windowStart.Date;
			windowEndInclusive = windowEndInclusive.Date;

			var parsed = ParseRule(rule);
			var dates = new List<DateTime>();

			if (parsed.Kind == RepeatKind.OneOff)
			{
				// A one-off rule yields only the base date, and only when it lies in the window
				// and is not excluded.
				if (baseDate >= windowStart && baseDate <= windowEndInclusive &&
					!(excludedDates.Any(x => DateTime.Equals(x, baseDate))))
					dates.Add(baseDate);
				return dates;
			}

			var first = GetFirstOccurrenceOnOrAfter(parsed, baseDate, windowStart);

			var current = first;
			while (current <= windowEndInclusive)
			{
				if (!(excludedDates.Any(x => DateTime.Equals(x, current))))
				{
					dates.Add(current);
					// Excluded dates are skipped instead of ending the loop, so firstonly returns
					// the first date that is not excluded.
					if (firstonly) break;
				}

				current = NextOccurrence(parsed, baseDate, current);
			}

			return dates;
		}
		// ---------- Internals ----------

		private static DateTime GetFirstOccurrenceOnOrAfter(ParsedRule parsed, DateTime baseDate, DateTime targetDate)
		{
			// When the window starts on or before the base date, the base date (moved to its
			// month's ordinal weekday for week rules) is the first candidate.
			if (targetDate <= baseDate)
			{
				var adjusted = baseDateAdjustedForRule(parsed, baseDate, baseDate);
				if (adjusted >= targetDate)
					return adjusted;
			}

			switch (parsed.Kind)
			{
				case RepeatKind.Days:
				{
					int interval = parsed.DayInterval;
					int diffDays = (targetDate - baseDate).Days;
					// Example: base Jan 1, interval 7, target Jan 10 gives diffDays 9 and steps
					// (9+6)/7 = 2, so the candidate is Jan 15.
					int steps = (diffDays + interval - 1) / interval; // ceil
					var candidate = baseDate.AddDays(steps * interval);
					return baseDateAdjustedForRule(parsed, baseDate, candidate);
				}

				case RepeatKind.Months:
				case RepeatKind.MonthsWithWeek:
				{
					int monthsDiff = MonthsDiff(baseDate, targetDate);
					int step = parsed.MonthInterval;
					// Starts from the floor month count and walks forward, because a
					// weekday-ordinal date can fall before the target within the same month.
					int steps = monthsDiff / step;
					while (true)
					{
						var candidate = ApplyMonthsAndAdjust(parsed, baseDate, steps * step);
						if (candidate >= targetDate) return candidate;
						steps++;
					}
				}

				default:
					throw new InvalidOperationException("Unknown rule kind.");
			}
		}

		private static DateTime NextOccurrence(ParsedRule parsed, DateTime baseDate, DateTime current)
		{
			switch (parsed.Kind)
			{
				case RepeatKind.Days:
					return current.AddDays(parsed.DayInterval);

				case RepeatKind.Months:
				case RepeatKind.MonthsWithWeek:
				{
					// Counts calendar months from the base, ignoring days. For base Jan 31 with
					// "1M", Feb 28 gives 1, then 2 months gives Mar 31, not Mar 28.
					int monthsCurrent = MonthsDiff(baseDate, current);
					int nextSteps = monthsCurrent + parsed.MonthInterval;
					return ApplyMonthsAndAdjust(parsed, baseDate, nextSteps);
				}

				default:
					throw new InvalidOperationException("NextOccurrence called for one-off rule.");
			}
		}

		private static DateTime baseDateAdjustedForRule(ParsedRule parsed, DateTime baseDate, DateTime candidate)
		{
			// For MonthsWithWeek, base date might already be on the ordinal-based rule.
			if (parsed.Kind == RepeatKind.MonthsWithWeek)
			{
				var adjusted = ApplyMonthsAndAdjust(parsed, baseDate, 0);
				// Only the base date itself is replaced by the ordinal weekday of the base month;
				// other candidates pass through unchanged.
				return candidate == baseDate ? adjusted : candidate;
			}
			return candidate;
		}

		private static DateTime ApplyMonthsAndAdjust(ParsedRule parsed, DateTime baseDate, int totalMonthsFromBase)
		{
			// Only the anchor's year and month are used; the day is rebuilt below from the base
			// date.
			var anchor = baseDate.AddMonths(totalMonthsFromBase);

			switch (parsed.Kind)
			{
				case RepeatKind.Months:
					return MakeDayInMonth(anchor.Year, anchor.Month, baseDate.Day); // keep day-of-month (clamped)

				case RepeatKind.MonthsWithWeek:
					// The weekday comes from the base date. A Tuesday base with "M2" gives the
					// second Tuesday of each month, and with "M-1" the last Tuesday.
					return GetWeekdayByOrdinalInMonth(anchor.Year, anchor.Month, baseDate.DayOfWeek, parsed.WeekOrdinal);

				default:
					throw new InvalidOperationException("ApplyMonthsAndAdjust called for invalid kind.");
			}
		}

		// "N" | "NM" | "NMk" where N>=1..365, months 1..1200, k in -5..-1 or 1..5
		private static ParsedRule ParseRule(string ruleRaw)
		{
			if (string.IsNullOrWhiteSpace(ruleRaw))
				throw new ArgumentException("Rule cannot be empty.", nameof(ruleRaw));

			// Upper-casing lets a lowercase "m" separator be accepted.
			string r = ruleRaw.Trim().ToUpperInvariant();
			if (r == "0") return new ParsedRule { Kind = RepeatKind.OneOff };

			// Days: pure integer
			if (int.TryParse(r, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dayCount))
			{
				if (dayCount < 1 || dayCount > 365) throw new ArgumentException("Day interval must be 1..365.", nameof(ruleRaw));
				return new ParsedRule { Kind = RepeatKind.Days, DayInterval = dayCount };
			}

			// Months / Months+Week: format: "{months}M[k]" where months may be omitted => 1
			int mPos = r.IndexOf('M');
			if (mPos < 0) throw new ArgumentException($"Unrecognized rule: {ruleRaw}", nameof(ruleRaw));

			string monthsPart = r.Substring(0, mPos);             // could be empty
			string tailPart = r.Substring(mPos + 1);            // empty or "k"

			int monthInterval = 1;
			if (!string.IsNullOrEmpty(monthsPart))
			{
				if (!int.TryParse(monthsPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out monthInterval) ||
					monthInterval < 1 || monthInterval > 1200)
					throw new ArgumentException($"Invalid months value in rule: {ruleRaw}", nameof(ruleRaw));
			}

			if (string.IsNullOrEmpty(tailPart))
			{
				return new ParsedRule { Kind = RepeatKind.Months, MonthInterval = monthInterval };
			}

			// k present: integer, non-zero, in [-5..-1] or [1..5]
			if (!int.TryParse(tailPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k) ||
				k == 0 || k < -5 || k > 5)
				throw new ArgumentException($"Week ordinal must be -5..-1 or 1..5 in rule: {ruleRaw}", nameof(ruleRaw));

			return new ParsedRule
			{
				Kind = RepeatKind.MonthsWithWeek,
				MonthInterval = monthInterval,
				WeekOrdinal = k
			};
		}

		private static DateTime MakeDayInMonth(int year, int month, int dayOfMonth)
		{
			int daysInMonth = DateTime.DaysInMonth(year, month);
			int day = Math.Min(dayOfMonth, daysInMonth);
			return new DateTime(year, month, day);
		}

		private static DateTime GetWeekdayByOrdinalInMonth(int year, int month, DayOfWeek weekday, int weekOrdinal)
		{
			// weekOrdinal: 1..5 (from start), -1..-5 (from end: -1 = last, -2 = second-last, ...), 0 invalid
			if (weekOrdinal == 0) throw new ArgumentOutOfRangeException(nameof(weekOrdinal));

			if (weekOrdinal > 0)
			{
				var first = GetNthWeekdayOfMonth(year, month, weekday, weekOrdinal);
				// A fifth weekday that spills into the next month falls back to the month's last
				// such weekday.
				if (first.Month != month)
					return GetLastWeekdayOfMonth(year, month, weekday);
				return first;
			}
			else
			{
				// negative count from the end: -1 = last, -2 = second-last, -3 = third-last, -4 = fourth-last, -5 = fifth-last
				var last = GetLastWeekdayOfMonth(year, month, weekday);
				int skip = (-weekOrdinal - 1); // 0 for -1 (last), 1 for -2 (second-last), etc.
				var candidate = last.AddDays(-7 * skip);
				// A count back from the end that leaves the month falls back to the first such
				// weekday.
				if (candidate.Month != month)
					return GetNthWeekdayOfMonth(year, month, weekday, 1); // fallback if skip goes out of month
				return candidate;
			}
		}

		private static DateTime GetNthWeekdayOfMonth(int year, int month, DayOfWeek weekday, int nth)
		{
			var first = new DateTime(year, month, 1);
			// Example: a month starting on Wednesday (3) with Monday (1) wanted gives (1-3+7)%7 =
			// 5, so the 6th.
			int offset = ((int)weekday - (int)first.DayOfWeek + 7) % 7;
			return first.AddDays(offset).AddDays(7 * (nth - 1));
		}

		private static DateTime GetLastWeekdayOfMonth(int year, int month, DayOfWeek weekday)
		{
			var last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
			// Example: a month ending on Friday (5) with Monday (1) wanted steps back (5-1+7)%7 =
			// 4 days.
			int offsetBack = ((int)last.DayOfWeek - (int)weekday + 7) % 7;
			return last.AddDays(-offsetBack);
		}

		private static int MonthsDiff(DateTime from, DateTime to)
		{
			// Days are ignored, so Jan 31 to Feb 1 counts as one month.
			return (to.Year - from.Year) * 12 + (to.Month - from.Month);
		}
	}
}
