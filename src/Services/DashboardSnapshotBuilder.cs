/*
 * Builds dashboard snapshots from recorded time sessions: a daily summary of minutes and weighted
 * activity, and day, week or month timelines cut into ten-minute buckets. Sessions, plus an
 * in-progress session built from the current one with no end, are first clipped to the period and
 * cut at midnights by SplitSessionForPeriod. They are then grouped per day and flattened by
 * NormalizeDailySessions so overlapping time counts once. Totals and weighted activity come from
 * the flattened list, and BuildBucketsForDay turns it into bucket rows, marking empty buckets as
 * break, stopped or no evidence.
 */
using Agent.Models;

namespace Agent.Services;

public static class DashboardSnapshotBuilder
{
    /// <summary>
    /// Width of every timeline bucket in minutes; buckets step by this amount and FloorToBucket
    /// rounds the minute within the hour down to a multiple of it.
    /// </summary>
    private const int BucketMinutes = 10;
    /// <summary>
    /// A bucket whose average activity is at or above this percent gets Active status; below it,
    /// Tracked, unless the bucket is Running.
    /// </summary>
    private const int ActiveBucketThreshold = 50;

    /// <summary>
    /// Summarizes the calendar day containing now; sessions outside that day are clipped away, and
    /// a zero or negative standardWorkdayMinutes is treated as 1 so the progress division never
    /// divides by zero.
    /// </summary>
    public static DailySummarySnapshot BuildDailySummary(
        IReadOnlyList<TimeSession> sessions,
        TimeSession? currentSession,
        int currentActivityPercent,
        DateTime now,
        int standardWorkdayMinutes)
    {
        var todayStart = now.Date;
        var todayEndExclusive = todayStart.AddDays(1);
        var daySessions = sessions
            .SelectMany(session => SplitSessionForPeriod(session, todayStart, todayEndExclusive, now))
            .ToList();

        if (currentSession is not null)
        {
            // The current session is rebuilt as open with no EndTime so SplitSessionForPeriod ends
            // it at now; TotalMinutes is at least 1 even when it started under a minute ago. If
            // the same span also appears in sessions, normalization merges the overlap so the
            // minutes are not counted twice.
            daySessions.AddRange(SplitSessionForPeriod(
                new TimeSession
                {
                    Id = currentSession.Id,
                    StartTime = currentSession.StartTime,
                    EndTime = null,
                    TotalMinutes = Math.Max(1, (int)(now - currentSession.StartTime).TotalMinutes),
                    ActivityPercent = currentActivityPercent,
                    IsOpen = true,
                },
                todayStart,
                todayEndExclusive,
                now));
        }

        // Flattening first means two overlapping sessions add their shared time once to
        // totalMinutes, not twice.
        var normalized = NormalizeDailySessions(daySessions, now);
        var totalMinutes = normalized.Sum(session => session.TotalMinutes);
        var weightedActivity = CalculateWeightedActivityPercent(normalized);
        var standardWorkdayTotalMinutes = Math.Max(1, standardWorkdayMinutes);
        // Progress is not capped. Example: 390 minutes against a 480-minute workday gives
        // 390*100/480 = 81.25, rounded to 81; 600 minutes would give 125.
        var workdayProgressPercent = (int)Math.Round(totalMinutes * 100.0 / standardWorkdayTotalMinutes);
        var nonActivity = Math.Max(0, 100 - weightedActivity);
        // Example: 390 minutes renders as 6 hr 30 min via integer division and remainder.
        var statusText = $"You worked {totalMinutes / 60} hr {totalMinutes % 60} min today, {weightedActivity}% active.";

        return new DailySummarySnapshot(
            TotalMinutes: totalMinutes,
            ActivePercent: weightedActivity,
            InactivePercent: nonActivity,
            WorkdayPercent: workdayProgressPercent,
            Narrative: statusText,
            Subtitle: null);
    }

    /// <summary>
    /// The anchor may be any date inside the wanted period; the period bounds are derived from its
    /// date part. Month requests are handed to BuildMonthlyTimelineSnapshot after the sessions are
    /// scoped, while day and week requests produce bucket groups here.
    /// </summary>
    public static TimelineSnapshot BuildTimeline(
        IReadOnlyList<TimeSession> sessions,
        TimeSession? currentSession,
        int currentActivityPercent,
        TimelinePeriod period,
        DateTime anchor,
        DateTime now,
        IReadOnlyDictionary<DateTime, BucketActivitySample>? bucketSamples = null,
        IReadOnlyList<BreakPeriod>? breaks = null)
    {
        var anchorDate = anchor.Date;
        var periodStart = GetPeriodStart(period, anchorDate);
        var periodEndExclusive = GetPeriodEndExclusive(period, anchorDate);
        var scopedSessions = sessions
            .SelectMany(session => SplitSessionForPeriod(session, periodStart, periodEndExclusive, now))
            .ToList();

        if (currentSession is not null)
        {
            scopedSessions.AddRange(SplitSessionForPeriod(
                new TimeSession
                {
                    Id = currentSession.Id,
                    StartTime = currentSession.StartTime,
                    EndTime = null,
                    TotalMinutes = Math.Max(1, (int)(now - currentSession.StartTime).TotalMinutes),
                    ActivityPercent = currentActivityPercent,
                    IsOpen = true,
                },
                periodStart,
                periodEndExclusive,
                now));
        }

        // Month views use a different display mode and row type, so they leave this method before
        // the day groups are built.
        if (period == TimelinePeriod.Month)
        {
            return BuildMonthlyTimelineSnapshot(scopedSessions, anchorDate, now, bucketSamples, breaks);
        }

        // After splitting, every segment lies inside one calendar day, so grouping by
        // StartTime.Date puts each segment under the day it belongs to. Groups are ordered newest
        // first, and days whose normalized total is zero are dropped.
        var dayGroups = scopedSessions
            .GroupBy(session => session.StartTime.Date)
            .OrderByDescending(group => group.Key)
            .Select(group =>
            {
                var normalizedSessions = NormalizeDailySessions(group, now);
                var totalMinutes = normalizedSessions.Sum(x => x.TotalMinutes);
                var activity = CalculateWeightedActivityPercent(normalizedSessions);
                // includeFullDay is false, so the bucket range spans only from the earliest
                // session start to the latest session end of that day rather than midnight to
                // midnight.
                var buckets = BuildBucketsForDay(
                    normalizedSessions,
                    group.Key,
                    group.Key.AddDays(1),
                    now,
                    includeFullDay: false,
                    bucketSamples,
                    breaks);

                return new TimelineDayGroup(
                    Date: group.Key,
                    HeadingText: BuildDayHeading(group.Key, now.Date),
                    TotalMinutes: totalMinutes,
                    ActivePercent: activity,
                    Buckets: buckets);
            })
            .Where(group => group.TotalMinutes > 0)
            .ToList();

        return new TimelineSnapshot(
            Period: period,
            DisplayMode: TimelineDisplayMode.BucketGroups,
            AnchorDate: anchorDate,
            TitleText: period switch
            {
                TimelinePeriod.Week => "Weekly evidence timeline",
                TimelinePeriod.Month => "Monthly evidence timeline",
                _ => "Daily evidence timeline"
            },
            PeriodLabelText: BuildPeriodLabel(period, anchorDate),
            SelectedPeriodTotalText: BuildSelectedPeriodTotalText(dayGroups.Sum(x => x.TotalMinutes), period),
            CanNavigateNext: CanNavigateNext(period, anchorDate, now.Date),
            EmptyStateText: BuildEmptyState(period),
            Days: dayGroups,
            MonthDays: Array.Empty<MonthlyTimelineDayRow>());
    }

    /// <summary>
    /// Weeks start on Monday: (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6. Example: a
    /// Sunday anchor moves back 6 days, and a Wednesday anchor (3) moves back (3 + 6) % 7 = 2 days.
    /// </summary>
    public static DateTime GetPeriodStart(TimelinePeriod period, DateTime anchorDate)
    {
        return period switch
        {
            TimelinePeriod.Day => anchorDate,
            TimelinePeriod.Week =>
                anchorDate.AddDays(-(((int)anchorDate.DayOfWeek + 6) % 7)),
            TimelinePeriod.Month => new DateTime(anchorDate.Year, anchorDate.Month, 1),
            _ => anchorDate,
        };
    }

    /// <summary>
    /// Returns the exclusive end, so a period covers [start, end); a week is the Monday start plus
    /// 7 days and a month ends on the first of the next month.
    /// </summary>
    public static DateTime GetPeriodEndExclusive(TimelinePeriod period, DateTime anchorDate)
    {
        return period switch
        {
            TimelinePeriod.Day => anchorDate.AddDays(1),
            TimelinePeriod.Week => GetPeriodStart(period, anchorDate).AddDays(7),
            TimelinePeriod.Month => new DateTime(anchorDate.Year, anchorDate.Month, 1).AddMonths(1),
            _ => anchorDate.AddDays(1),
        };
    }

    /// <summary>
    /// Uses the same per-day normalization, totals and buckets as the weekly path but returns them
    /// as MonthDays rows with the DailySummary display mode, leaving Days empty.
    /// </summary>
    private static TimelineSnapshot BuildMonthlyTimelineSnapshot(
        IReadOnlyList<TimeSession> scopedSessions,
        DateTime anchorDate,
        DateTime now,
        IReadOnlyDictionary<DateTime, BucketActivitySample>? bucketSamples,
        IReadOnlyList<BreakPeriod>? breaks)
    {
        var dayRows = scopedSessions
            .GroupBy(session => session.StartTime.Date)
            .OrderByDescending(group => group.Key)
            .Select(group =>
            {
                var normalizedSessions = NormalizeDailySessions(group, now);
                var totalMinutes = normalizedSessions.Sum(x => x.TotalMinutes);
                var activity = CalculateWeightedActivityPercent(normalizedSessions);
                var buckets = BuildBucketsForDay(normalizedSessions, group.Key, group.Key.AddDays(1), now, false, bucketSamples, breaks);
                return new MonthlyTimelineDayRow(
                    Date: group.Key,
                    HeadingText: BuildDayHeading(group.Key, now.Date),
                    TotalMinutes: totalMinutes,
                    ActivePercent: activity,
                    Buckets: buckets);
            })
            .Where(row => row.TotalMinutes > 0)
            .ToList();

        return new TimelineSnapshot(
            Period: TimelinePeriod.Month,
            DisplayMode: TimelineDisplayMode.DailySummary,
            AnchorDate: anchorDate,
            TitleText: "Monthly evidence timeline",
            PeriodLabelText: BuildPeriodLabel(TimelinePeriod.Month, anchorDate),
            SelectedPeriodTotalText: BuildSelectedPeriodTotalText(dayRows.Sum(x => x.TotalMinutes), TimelinePeriod.Month),
            CanNavigateNext: CanNavigateNext(TimelinePeriod.Month, anchorDate, now.Date),
            EmptyStateText: BuildEmptyState(TimelinePeriod.Month),
            Days: Array.Empty<TimelineDayGroup>(),
            MonthDays: dayRows);
    }

    /// <summary>
    /// Produces consecutive BucketMinutes rows from the floored earliest start to the ceiled latest
    /// end of the day's sessions, or from dayStart to dayEndExclusive when includeFullDay is set.
    /// Example: one session 9:07 to 9:42 gives buckets starting at 9:00, 9:10, 9:20, 9:30 and 9:40.
    /// An open session's end is taken as now.
    /// </summary>
    private static IReadOnlyList<TimelineBucketRow> BuildBucketsForDay(
        IReadOnlyList<TimeSession> normalizedSessions,
        DateTime dayStart,
        DateTime dayEndExclusive,
        DateTime now,
        bool includeFullDay,
        IReadOnlyDictionary<DateTime, BucketActivitySample>? bucketSamples = null,
        IReadOnlyList<BreakPeriod>? breaks = null)
    {
        // With no sessions and no full-day request there is no range to floor or ceil, so the
        // method returns no rows instead of calling Min on an empty list.
        if (normalizedSessions.Count == 0 && !includeFullDay)
        {
            return Array.Empty<TimelineBucketRow>();
        }

        var firstStart = includeFullDay ? dayStart : FloorToBucket(normalizedSessions.Min(x => x.StartTime));
        var lastEnd = includeFullDay
            ? dayEndExclusive
            : CeilToBucket(normalizedSessions.Max(x => x.EndTime ?? now), dayEndExclusive);
        // When the start and end fall on the same boundary, the range is widened to one bucket so
        // at least one row is produced.
        if (lastEnd <= firstStart)
        {
            lastEnd = firstStart.AddMinutes(BucketMinutes);
        }

        var rows = new List<TimelineBucketRow>();
        for (var bucketStart = firstStart; bucketStart < lastEnd; bucketStart = bucketStart.AddMinutes(BucketMinutes))
        {
            var bucketEnd = bucketStart.AddMinutes(BucketMinutes);
            // The last bucket is trimmed so it never runs past the day's end.
            if (bucketEnd > dayEndExclusive)
            {
                bucketEnd = dayEndExclusive;
            }

            var overlapping = normalizedSessions
                .Where(x => x.StartTime < bucketEnd && (x.EndTime ?? now) > bucketStart)
                .ToList();

            // Gaps inside the range still get a row with zero minutes and activity; only their
            // status varies.
            if (overlapping.Count == 0)
            {
                var untrackedStatus = ResolveUntrackedStatus(normalizedSessions, breaks, bucketStart, bucketEnd, now);
                rows.Add(new TimelineBucketRow(bucketStart, bucketEnd, 0, 0, untrackedStatus));
                continue;
            }

            // Sums each overlapping session's minutes inside the bucket and rounds half away from
            // zero. Example: a session from 9:07 to 9:42 contributes 3 minutes to the 9:00 bucket.
            var trackedMinutes = (int)Math.Round(overlapping.Sum(x =>
            {
                var from = x.StartTime > bucketStart ? x.StartTime : bucketStart;
                var to = (x.EndTime ?? now) < bucketEnd ? (x.EndTime ?? now) : bucketEnd;
                return Math.Max(0, (to - from).TotalMinutes);
            }), MidpointRounding.AwayFromZero);
            // Minute-weighted activity sum, divided below by the rounded tracked minutes. Example:
            // 3 minutes at 60% gives 180, and 180 / 3 = 60.
            var weightedActivitySum = overlapping.Sum(x =>
            {
                var from = x.StartTime > bucketStart ? x.StartTime : bucketStart;
                var to = (x.EndTime ?? now) < bucketEnd ? (x.EndTime ?? now) : bucketEnd;
                return Math.Max(0, (to - from).TotalMinutes) * Math.Clamp(x.ActivityPercent, 0, 100);
            });
            var averageActivity = trackedMinutes <= 0
                ? 0
                : (int)Math.Round(weightedActivitySum / Math.Max(1, trackedMinutes), MidpointRounding.AwayFromZero);
            // A sample stored under this exact bucket start replaces the computed average when it
            // has seconds recorded. Example: 420 active out of 600 total seconds gives 70.
            if (bucketSamples is not null && bucketSamples.TryGetValue(bucketStart, out var sample) && sample.TotalSeconds > 0)
            {
                averageActivity = (int)Math.Round(sample.ActiveSeconds * 100.0 / sample.TotalSeconds, MidpointRounding.AwayFromZero);
            }

            // A bucket that contains now and overlaps an open session is still in progress; it is
            // reported as Running with activity 0, whatever the sessions or samples say.
            var hasLiveSession = overlapping.Any(x =>
                x.IsOpen &&
                bucketStart <= now &&
                now < bucketEnd);
            if (hasLiveSession)
            {
                averageActivity = 0;
            }

            var status = hasLiveSession
                ? TimelineBucketStatus.Running
                : averageActivity >= ActiveBucketThreshold
                    ? TimelineBucketStatus.Active
                    : TimelineBucketStatus.Tracked;

            // Tracked minutes are clamped to the bucket width, and activity to 0 through 100.
            rows.Add(new TimelineBucketRow(
                StartTime: bucketStart,
                EndTime: bucketEnd,
                TrackedMinutes: Math.Clamp(trackedMinutes, 0, BucketMinutes),
                ActivityPercent: Math.Clamp(averageActivity, 0, 100),
                Status: status));
        }

        return rows;
    }

    /// <summary>
    /// Classifies an empty bucket: an overlapping break wins over everything; otherwise it is
    /// Stopped only when some session starts before the bucket and some other starts at or after
    /// its end, and NoEvidence in every other case.
    /// </summary>
    internal static TimelineBucketStatus ResolveUntrackedStatus(
        IReadOnlyList<TimeSession> daySessions,
        IReadOnlyList<BreakPeriod>? breaks,
        DateTime bucketStart,
        DateTime bucketEnd,
        DateTime now)
    {
        // Check break overlap
        if (breaks is not null)
        {
            foreach (var b in breaks)
            {
                // Half-open overlap test, so a break that only touches the bucket's start or end
                // does not mark it.
                if (b.StartLocal < bucketEnd && b.EndLocal > bucketStart)
                {
                    return TimelineBucketStatus.Break;
                }
            }
        }

        // Check if between sessions → Stopped
        var hasSessionBefore = daySessions.Any(x => x.StartTime < bucketStart);
        var hasSessionAfter = daySessions.Any(x => x.StartTime >= bucketEnd);
        if (hasSessionBefore && hasSessionAfter)
        {
            return TimelineBucketStatus.Stopped;
        }

        return TimelineBucketStatus.NoEvidence;
    }

    /// <summary>
    /// Drops seconds and fractions and rounds the minute down, keeping the original Kind. Example:
    /// 9:47:30 becomes 9:40:00.
    /// </summary>
    internal static DateTime FloorToBucket(DateTime value)
    {
        var floored = value.Minute / BucketMinutes * BucketMinutes;
        return new DateTime(value.Year, value.Month, value.Day, value.Hour, floored, 0, value.Kind);
    }

    /// <summary>
    /// A value already on a boundary is kept; any other value moves up to the next boundary. Either
    /// result is capped at maxExclusive. Example: 9:42 becomes 9:50, and 23:55 with a midnight cap
    /// becomes that midnight.
    /// </summary>
    private static DateTime CeilToBucket(DateTime value, DateTime maxExclusive)
    {
        var floored = FloorToBucket(value);
        if (floored == value)
        {
            return floored > maxExclusive ? maxExclusive : floored;
        }

        var candidate = floored.AddMinutes(BucketMinutes);
        return candidate <= maxExclusive ? candidate : maxExclusive;
    }

    /// <summary>
    /// Clips a session to [periodStart, periodEndExclusive), taking now as the end of an open
    /// session, and then yields one piece per calendar day. Example: 22:00 to 02:00 yields 22:00 to
    /// 24:00 and 00:00 to 02:00. Each piece keeps the Id and clamped activity, and only a piece
    /// ending exactly at now stays open. The method is a lazy iterator, so callers materialize it
    /// with ToList.
    /// </summary>
    private static IEnumerable<TimeSession> SplitSessionForPeriod(
        TimeSession session,
        DateTime periodStart,
        DateTime periodEndExclusive,
        DateTime now)
    {
        var sessionEnd = session.EndTime ?? now;
        var clippedStart = session.StartTime > periodStart ? session.StartTime : periodStart;
        var clippedEnd = sessionEnd < periodEndExclusive ? sessionEnd : periodEndExclusive;
        if (clippedEnd <= clippedStart)
        {
            yield break;
        }

        var dayStart = clippedStart.Date;
        while (dayStart < clippedEnd)
        {
            var segmentStart = clippedStart > dayStart ? clippedStart : dayStart;
            var nextDayStart = dayStart.AddDays(1);
            var segmentEnd = clippedEnd < nextDayStart ? clippedEnd : nextDayStart;
            // Skips a day that would give an empty piece so no zero-length segment is yielded.
            if (segmentEnd <= segmentStart)
            {
                dayStart = dayStart.AddDays(1);
                continue;
            }

            yield return new TimeSession
            {
                Id = session.Id,
                StartTime = segmentStart,
                EndTime = session.IsOpen && segmentEnd == now ? null : segmentEnd,
                TotalMinutes = Math.Max(1, (int)Math.Round((segmentEnd - segmentStart).TotalMinutes, MidpointRounding.AwayFromZero)),
                ActivityPercent = Math.Clamp(session.ActivityPercent, 0, 100),
                IsOpen = session.IsOpen && segmentEnd == now,
            };

            dayStart = dayStart.AddDays(1);
        }
    }

    /// <summary>
    /// Returns the minute-weighted mean activity, skipping sessions with zero or negative minutes,
    /// and returns 0 when nothing remains. Example: 30 minutes at 80% and 10 at 40% give (2400 +
    /// 400) / 40 = 70.
    /// </summary>
    private static int CalculateWeightedActivityPercent(IEnumerable<TimeSession> sessions)
    {
        var weightedSum = 0.0;
        var totalMinutes = 0.0;

        foreach (var session in sessions)
        {
            var minutes = Math.Max(0, session.TotalMinutes);
            if (minutes <= 0)
            {
                continue;
            }

            totalMinutes += minutes;
            weightedSum += minutes * Math.Clamp(session.ActivityPercent, 0, 100);
        }

        return totalMinutes <= 0
            ? 0
            : (int)Math.Round(weightedSum / totalMinutes, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Flattens overlapping sessions into non-overlapping segments. Open sessions are ended at now,
    /// empty ones are dropped, and every distinct start and end becomes a boundary. Each interval
    /// between neighbouring boundaries that some session covers becomes one segment, carrying the
    /// plain average of the covering sessions' activity. Example: A 9:00 to 10:00 at 80 and B 9:30
    /// to 10:30 at 40 give 9:00 to 9:30 at 80, 9:30 to 10:00 at 60 and 10:00 to 10:30 at 40, which
    /// is 90 minutes instead of 120. The output segments carry no Id.
    /// </summary>
    private static IReadOnlyList<TimeSession> NormalizeDailySessions(
        IEnumerable<TimeSession> sessions,
        DateTime now)
    {
        var normalizedSegments = sessions
            .Select(session => new
            {
                session.StartTime,
                EndTime = session.EndTime ?? now,
                ActivityPercent = Math.Clamp(session.ActivityPercent, 0, 100),
                session.IsOpen,
            })
            .Where(x => x.EndTime > x.StartTime)
            .OrderBy(x => x.StartTime)
            .ThenBy(x => x.EndTime)
            .ToList();

        if (normalizedSegments.Count == 0)
        {
            return Array.Empty<TimeSession>();
        }

        var boundaryTimes = normalizedSegments
            .SelectMany(x => new[] { x.StartTime, x.EndTime })
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        if (boundaryTimes.Count < 2)
        {
            return Array.Empty<TimeSession>();
        }

        var normalized = new List<TimeSession>();
        for (var i = 0; i < boundaryTimes.Count - 1; i++)
        {
            var segmentStart = boundaryTimes[i];
            var segmentEnd = boundaryTimes[i + 1];
            if (segmentEnd <= segmentStart)
            {
                continue;
            }

            // Intervals that fall in a gap between sessions have no members and produce no
            // segment.
            var membership = normalizedSegments
                .Where(x => x.StartTime < segmentEnd && x.EndTime > segmentStart)
                .ToList();
            if (membership.Count == 0)
            {
                continue;
            }

            // Each segment is rounded separately with a minimum of 1, so a 20-second interval
            // still counts as one minute in the day total.
            var minutes = Math.Max(1, (int)Math.Round((segmentEnd - segmentStart).TotalMinutes, MidpointRounding.AwayFromZero));
            var activityPercent = (int)Math.Round(
                membership.Average(x => x.ActivityPercent),
                MidpointRounding.AwayFromZero);
            // A segment stays open only when it ends where the latest open member ends, which for
            // open sessions is now, so earlier slices of a running session are closed.
            var isOpen = membership.Any(x => x.IsOpen) &&
                         segmentEnd == membership.Where(x => x.IsOpen).Max(x => x.EndTime);

            normalized.Add(new TimeSession
            {
                StartTime = segmentStart,
                EndTime = isOpen ? null : segmentEnd,
                TotalMinutes = minutes,
                ActivityPercent = activityPercent,
                IsOpen = isOpen,
            });
        }

        return normalized;
    }

    /// <summary>
    /// Dates equal to today or the day before get relative labels; others use an invariant-culture
    /// weekday, month, day and year pattern so the text does not depend on the machine's locale.
    /// </summary>
    private static string BuildDayHeading(DateTime date, DateTime today)
    {
        if (date == today)
        {
            return "Today";
        }

        if (date == today.AddDays(-1))
        {
            return "Yesterday";
        }

        return date.ToString("ddd, MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string BuildPeriodLabel(TimelinePeriod period, DateTime anchorDate)
    {
        return period switch
        {
            TimelinePeriod.Day => anchorDate.ToString("ddd, MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture),
            TimelinePeriod.Week => $"{GetPeriodStart(period, anchorDate):MMM d} - {GetPeriodEndExclusive(period, anchorDate).AddDays(-1):MMM d, yyyy}",
            TimelinePeriod.Month => anchorDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
            _ => anchorDate.ToString("ddd, MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Moving forward is allowed only while the anchor's period starts before the period containing
    /// today, so the view never steps into a future period.
    /// </summary>
    private static bool CanNavigateNext(TimelinePeriod period, DateTime anchorDate, DateTime today)
    {
        return period switch
        {
            TimelinePeriod.Day => anchorDate < today,
            TimelinePeriod.Week => GetPeriodStart(period, anchorDate) < GetPeriodStart(period, today),
            TimelinePeriod.Month => new DateTime(anchorDate.Year, anchorDate.Month, 1) < new DateTime(today.Year, today.Month, 1),
            _ => anchorDate < today,
        };
    }

    /// <summary>
    /// Returns the message shown when a period has no day rows, worded for the selected period;
    /// unknown periods fall back to the day text.
    /// </summary>
    private static string BuildEmptyState(TimelinePeriod period)
    {
        return period switch
        {
            TimelinePeriod.Day => "No tracked or active evidence was recorded for this day.",
            TimelinePeriod.Week => "No tracked or active evidence was recorded for this week.",
            TimelinePeriod.Month => "No tracked or active evidence was recorded for this month.",
            _ => "No tracked or active evidence was recorded for this day.",
        };
    }

    /// <summary>
    /// Builds the period total line, such as a Week prefix followed by the minutes formatted by
    /// DashboardDisplayText.FormatDuration.
    /// </summary>
    private static string BuildSelectedPeriodTotalText(int totalMinutes, TimelinePeriod period)
    {
        var suffix = period switch
        {
            TimelinePeriod.Day => "Day",
            TimelinePeriod.Week => "Week",
            TimelinePeriod.Month => "Month",
            _ => "Day",
        };

        return $"{suffix} tracked: {DashboardDisplayText.FormatDuration(totalMinutes)}";
    }
}
