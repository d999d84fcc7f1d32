namespace Agent.Models;

public enum TimelinePeriod
{
    Day,
    Week,
    Month
}

public enum TimelineDisplayMode
{
    BucketGroups,
    DailySummary
}

public enum TimelineBucketStatus
{
    NoEvidence,
    Running,
    Active,
    Tracked,
    Mixed,
    Inactive,
    Break,
    Stopped
}

/// <summary>
/// One 10-minute slot of the timeline with the texts that the code-built templates bind by path.
/// </summary>
public sealed record TimelineBucketRow(
    DateTime StartTime,
    DateTime EndTime,
    int TrackedMinutes,
    int ActivityPercent,
    TimelineBucketStatus Status)
{
    public bool IsRunning => Status == TimelineBucketStatus.Running;

    public bool IsActive => Status is TimelineBucketStatus.Active or TimelineBucketStatus.Mixed;

    public bool IsInactive => Status is TimelineBucketStatus.Inactive or TimelineBucketStatus.Tracked;

    public bool IsBreak => Status == TimelineBucketStatus.Break;

    public bool IsStopped => Status == TimelineBucketStatus.Stopped;

    public bool IsNoEvidenceStatus => Status == TimelineBucketStatus.NoEvidence;

    public bool IsEmpty => IsNoEvidenceStatus;

    public bool HasTrackedTime => TrackedMinutes > 0;

    public string Label => StartTime.ToString("h:mm", System.Globalization.CultureInfo.InvariantCulture);

    public string DisplayTimeRange =>
        $"{StartTime.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)} - {EndTime.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)}";

    public string DurationText => HasTrackedTime ? $"{TrackedMinutes}m" : "--";

    public string StatusText => Status switch
    {
        TimelineBucketStatus.Running => "Running",
        TimelineBucketStatus.Active => "Active",
        TimelineBucketStatus.Mixed => "Mixed",
        TimelineBucketStatus.Tracked => "Low activity",
        TimelineBucketStatus.Inactive => "Inactive",
        TimelineBucketStatus.Break => "Break",
        TimelineBucketStatus.Stopped => "Stopped",
        _ => "No evidence"
    };

    /// <summary>
    /// The bar grows with the tracked minutes, up to 40 for a full bucket.
    /// </summary>
    public double BarHeight => IsRunning ? 40 : Math.Clamp(TrackedMinutes, 0, 10) * 4;

    public string DetailText => HasTrackedTime ? $"{TrackedMinutes} min tracked, {ActivityPercent}% active" : StatusText;

    public string ToolTipText => $"{DisplayTimeRange}: {DetailText}";

    public string DrawerTrackedText => $"{TrackedMinutes} of 10 min tracked";

    public string DrawerEvidenceText => IsRunning
        ? "This bucket is still running."
        : IsActive || IsInactive ? $"{ActivityPercent}% keyboard and mouse activity." : "No tracked time in this bucket.";

    public string LastCompletionTitle => StatusText;

    public string LastCompletionMeta => DurationText;
}

public sealed record TimelineHourColumn(string Label, IReadOnlyList<TimelineBucketRow> Buckets)
{
    public string ToolTipText => Label;
}

public sealed record TimelineSnapshot(
    TimelinePeriod Period,
    TimelineDisplayMode DisplayMode,
    DateTime AnchorDate,
    string TitleText,
    string PeriodLabelText,
    string SelectedPeriodTotalText,
    bool CanNavigateNext,
    string EmptyStateText,
    IReadOnlyList<TimelineDayGroup> Days,
    IReadOnlyList<MonthlyTimelineDayRow> MonthDays);

public sealed record DailySummarySnapshot(
    int TotalMinutes,
    int ActivePercent,
    int InactivePercent,
    int WorkdayPercent,
    string Narrative,
    string? Subtitle)
{
    public string TotalText => DashboardDisplayText.FormatDuration(TotalMinutes);
}

public readonly record struct BucketActivitySample(int ActiveSeconds, int TotalSeconds);

public sealed record BreakPeriod(DateTime StartLocal, DateTime EndLocal);

public static class DashboardDisplayText
{
    /// <summary>
    /// 135 minutes reads "2h 15m"; negative minutes read as zero.
    /// </summary>
    public static string FormatDuration(int minutes)
    {
        var value = Math.Max(0, minutes);
        return $"{value / 60}h {value % 60:00}m";
    }
}
