namespace Agent.Models;

public sealed record PendingCounts(
    int LifecycleOperations,
    int Activities,
    int ScreenshotBatches,
    int AppUsageSessions,
    int TimeInvalidations)
{
    public int Total => LifecycleOperations + Activities + ScreenshotBatches + AppUsageSessions + TimeInvalidations;
}

public sealed record AgentCapabilities(
    bool SupportsScreenshots,
    bool SupportsIdleTracking,
    bool SupportsForegroundTracking);

/// <summary>
/// Everything the windows show, built by the coordinator on each state change.
/// </summary>
public sealed record AgentSnapshot
{
    public string ConnectionStatus { get; init; } = "Disconnected";
    public string StatusText { get; init; } = "Idle";
    public int CurrentActivityPercent { get; init; }
    public string CurrentSessionDurationText { get; init; } = "--:--:--";
    public DateTime? CurrentSessionStartedAt { get; init; }
    public DateTime? LastSyncUtc { get; init; }
    public DateTime? LastScreenshotUtc { get; init; }
    public PendingCounts PendingCounts { get; init; } = new(0, 0, 0, 0, 0);
    public string PendingStatusText { get; init; } = "Pending status: clear";
    public bool ScreenshotsEnabled { get; init; }
    public int ScreenshotIntervalMinutes { get; init; }
    public IReadOnlyList<RecentScreenshot> RecentScreenshots { get; init; } = [];
    public string? IdleAlertText { get; init; }
    public string? PolicyAlertText { get; init; }
    public bool IsRunning { get; init; }
    public bool CanStop { get; init; }
    public bool IsOnBreak { get; init; }
    public Guid? RunningTaskId { get; init; }
    public IReadOnlyList<ProjectInfo> Projects { get; init; } = [];
    public IReadOnlyList<TaskInfo> Tasks { get; init; } = [];
    public Guid? SelectedProjectId { get; init; }
    public Guid? SelectedTaskId { get; init; }
    public IReadOnlyList<TimeSession> Sessions { get; init; } = [];
    public required DailySummarySnapshot DailySummary { get; init; }
    public required TimelineSnapshot Timeline { get; init; }
    public AgentCapabilities Capabilities { get; init; } = new(false, false, false);
    public string ThemePreference { get; init; } = "system";
    public bool IsUpdateAvailable { get; init; }
    public bool IsUpdateBlocked { get; init; }
    public string? LatestVersion { get; init; }
    public string? MinSupportedVersion { get; init; }
    public string? UpdateMessage { get; init; }
    public string? UpdateDownloadUrl { get; init; }
    public string? RecoveryBannerText { get; init; }
    public string? SyncBannerText { get; init; }
    public string? TaskActionMessage { get; init; }
}
