/*
 * Day group for the timeline view that derives summary text, first and last activity times, a
 * status label and an hour-by-hour pill chart from its buckets. HourColumns rebuilds the chart on
 * every read. It lays out each hour as six ten-minute slots and fills any slot without a bucket
 * with a placeholder NoEvidence row, so callers always get a complete grid rather than only the
 * recorded buckets.
 */
namespace Agent.Models;

public sealed record TimelineDayGroup(
    DateTime Date,
    string HeadingText,
    int TotalMinutes,
    int ActivePercent,
    IReadOnlyList<TimelineBucketRow> Buckets)
{
    public string TotalText => DashboardDisplayText.FormatDuration(TotalMinutes);

    public string DayLabel => HeadingText;

    public string SummaryText =>
        $"{TotalText} tracked, {Math.Clamp(ActivePercent, 0, 100)}% active";

    public string ActivePercentText => $"{Math.Clamp(ActivePercent, 0, 100)}%";

    /// <summary>
    /// Only buckets with tracked time or a running state count. With none, Min yields null and the
    /// text falls back to "--". The "tt" designator follows the current culture.
    /// </summary>
    public string FirstStartText =>
        Buckets
            .Where(b => b.HasTrackedTime || b.IsRunning)
            .Select(b => (DateTime?)b.StartTime)
            .Min()?
            .ToString("h:mm tt") ?? "--";

    public string LastActivityText =>
        Buckets
            .Where(b => b.HasTrackedTime || b.IsRunning)
            .Select(b => (DateTime?)b.EndTime)
            .Max()?
            .ToString("h:mm tt") ?? "--";

    // Hour chart: covers at least 9 AM–5 PM, widened to include every hour
    // with evidence and the hour of the running bucket.
    public IReadOnlyList<TimelineHourColumn> HourColumns
    {
        get
        {
            var hours = Buckets
                .Where(b => !b.IsNoEvidenceStatus)
                .Select(b => b.StartTime.Hour)
                .ToList();

            // The running bucket always widens the window, even without evidence yet.
            if (Buckets.Count > 0 && Buckets.Any(b => b.IsRunning))
            {
                hours.Add(Buckets.First(b => b.IsRunning).StartTime.Hour);
            }

            // Example: evidence at hours 7 and 14 gives firstHour 7 and lastHour 17, so eleven
            // columns. With no hours at all, the chart spans exactly 9 through 17.
            var firstHour = Math.Min(9, hours.Count > 0 ? hours.Min() : 9);

            var lastHour = Math.Max(17, hours.Count > 0 ? hours.Max() : 17);

            var columns = new List<TimelineHourColumn>(lastHour - firstHour + 1);

            for (var chartHour = firstHour; chartHour <= lastHour; chartHour++)
            {
                var pillsInColumn = new List<TimelineBucketRow>(6);
                for (var minute = 0; minute < 60; minute += 10)
                {
                    // Slots are anchored to midnight of Date. A bucket fills a slot only when its
                    // StartTime equals the slot start exactly, so buckets off the ten-minute marks
                    // or on another date are left out of the chart.
                    var rowStart = Date.Date.AddHours(chartHour).AddMinutes(minute);
                    // A missing slot gets a zero-valued NoEvidence row ten minutes long, so every
                    // column holds exactly six pills.
                    pillsInColumn.Add(
                        Buckets.FirstOrDefault(b => b.StartTime == rowStart) ??
                        new TimelineBucketRow(
                            rowStart,
                            rowStart.AddMinutes(10),
                            0, 0,
                            TimelineBucketStatus.NoEvidence));
                }
                // Labels use the 24-hour value, such as "14:00".
                columns.Add(new TimelineHourColumn(
                    $"{chartHour}:00",
                    pillsInColumn));
            }

            return columns;
        }
    }

    public string SimpleActivityText =>
        $"{Math.Clamp(ActivePercent, 0, 100)}% active";

    public bool HasCurrentBucket =>
        Buckets.Any(x => x.IsRunning);

    public int ActiveBucketCount =>
        Buckets.Count(x => x.Status is TimelineBucketStatus.Active or TimelineBucketStatus.Mixed);

    public int InactiveBucketCount =>
        Buckets.Count(x => x.Status == TimelineBucketStatus.Inactive);

    public bool HasInactiveBuckets => InactiveBucketCount > 0;

    public bool HasEvidenceBuckets => ActiveBucketCount > 0 || HasInactiveBuckets;

    public bool HasOnlyActiveBuckets => HasEvidenceBuckets && !HasInactiveBuckets && !HasCurrentBucket;

    /// <summary>
    /// Here any Inactive bucket gives "Inactive periods" whatever ActivePercent is, and a running
    /// bucket still takes precedence.
    /// </summary>
    public string StatusText =>
        HasCurrentBucket ? "Current bucket" :
        HasInactiveBuckets ? "Inactive periods" :
        HasEvidenceBuckets ? "Active periods" :
        "No evidence";
}
