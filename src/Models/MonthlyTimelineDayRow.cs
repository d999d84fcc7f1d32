/*
 * Per-day row for a monthly timeline that derives all of its display text and status flags on
 * demand from the record parameters. A running bucket outranks every other state. The inactive
 * label needs both an Inactive bucket and an active percent below 100. Several properties are
 * plain aliases of others.
 */
namespace Agent.Models;

public sealed record MonthlyTimelineDayRow(
    DateTime Date,
    string HeadingText,
    int TotalMinutes,
    int ActivePercent,
    IReadOnlyList<TimelineBucketRow> Buckets)
{
    public string TotalText => DashboardDisplayText.FormatDuration(TotalMinutes);

    public string DateLabel => HeadingText;

    public string DurationText => TotalText;

    public string StatusLabel => StatusText;

    public bool IsRunning => HasCurrentBucket;

    /// <summary>
    /// IsActive and IsInactive never both hold; both are false while a bucket is running or when no
    /// bucket is Active, Mixed or Inactive.
    /// </summary>
    public bool IsActive => !HasCurrentBucket && HasEvidenceBuckets && !IsInactiveDaySummary;

    public bool IsInactive => !HasCurrentBucket && HasEvidenceBuckets && IsInactiveDaySummary;

    public bool HasCurrentBucket => Buckets.Any(x => x.IsRunning);

    /// <summary>
    /// Mixed buckets count toward the active total.
    /// </summary>
    public int ActiveBucketCount => Buckets.Count(x => x.Status is TimelineBucketStatus.Active or TimelineBucketStatus.Mixed);

    public int InactiveBucketCount => Buckets.Count(x => x.Status == TimelineBucketStatus.Inactive);

    public bool HasInactiveBuckets => InactiveBucketCount > 0;

    public bool HasEvidenceBuckets => ActiveBucketCount > 0 || HasInactiveBuckets;

    public bool HasOnlyActiveBuckets => HasEvidenceBuckets && !HasInactiveBuckets && !HasCurrentBucket;

    /// <summary>
    /// A day at 100 percent still counts as active even when it has Inactive buckets.
    /// </summary>
    public bool IsInactiveDaySummary => HasInactiveBuckets && ActivePercent < 100;

    public string SummaryText =>
        $"{TotalText} tracked, {Math.Clamp(ActivePercent, 0, 100)}% active";

    public string ActivityPercentText => $"{Math.Clamp(ActivePercent, 0, 100)}%";

    /// <summary>
    /// Progress uses a 0 to 100 scale, not 0 to 1.
    /// </summary>
    public double ActivityProgress => Math.Clamp(ActivePercent, 0, 100);

    public string TrackedLabelText => "Tracked";

    public string BucketSummaryText => $"{ActiveBucketCount} active bucket(s), {InactiveBucketCount} inactive bucket(s)";

    public string SimpleActivityText =>
        $"{Math.Clamp(ActivePercent, 0, 100)}% active";

    public string StatusText =>
        HasCurrentBucket ? "Current bucket" :
        HasEvidenceBuckets && IsInactiveDaySummary ? "Inactive periods" :
        HasEvidenceBuckets ? "Active periods" :
        "No evidence";
}
