namespace Agent.Models;

public sealed class TimeSession
{
    public Guid Id { get; set; }

    public Guid? ClientSessionId { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime? EndTime { get; set; }

    public int TotalMinutes { get; set; }

    public int ActivityPercent { get; set; }

    public bool IsOpen { get; set; }

    public string TimeRangeText =>
        $"{StartTime:h:mm tt} - {(EndTime.HasValue ? EndTime.Value.ToString("h:mm tt") : "now")}";

    public string SummaryText => $"{DashboardDisplayText.FormatDuration(TotalMinutes)}, {ActivityPercent}% active";
}

public sealed record ProjectInfo(Guid Id, string Name);

public sealed record TaskInfo(Guid Id, Guid ProjectId, string Title, string Status);

public sealed record RecentScreenshot(Guid Id, DateTime CapturedAtUtc, string? Name, byte[]? Thumbnail);

public sealed record SuspiciousToolMatch(string ProcessName, string MatchLabel)
{
    public string SignatureKey => $"{ProcessName.ToLowerInvariant()}|{MatchLabel.ToLowerInvariant()}";
}
