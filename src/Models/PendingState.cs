namespace Agent.Models;

/// <summary>
/// The running session as saved to disk, so a crash, restart or sleep can recover or close it.
/// </summary>
public sealed class ActiveSessionState
{
    public Guid ClientSessionId { get; set; }
    public Guid? ServerTimeEntryId { get; set; }
    public Guid? TimeEntryId { get; set; }
    public bool StartSynced { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskItemId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public int TotalSeconds { get; set; }
    public int ActiveSeconds { get; set; }
    public int ExcludedSeconds { get; set; }
    public int CarryoverSeconds { get; set; }
    public DateTime? LastHeartbeatAtUtc { get; set; }
    public DateTime? LastActivityAtUtc { get; set; }
    public DateTime? LastAcceptedCaptureUtc { get; set; }
    public DateTime? AutoStoppedAtUtc { get; set; }
    public DateTime? BreakStartedAtUtc { get; set; }
}

public sealed class PendingSessionLifecycleOperation
{
    public string OperationType { get; set; } = string.Empty;
    public Guid ClientSessionId { get; set; }
    public Guid? TimeEntryId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskItemId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public int TotalSeconds { get; set; }
    public int ActiveSeconds { get; set; }
}

public sealed class PendingActivity
{
    public Guid ClientSessionId { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public int ActiveSeconds { get; set; }
    public int TotalSeconds { get; set; }
}

public sealed class PendingScreenshot
{
    public Guid Id { get; set; }
    public Guid ClientSessionId { get; set; }
    public DateTime CapturedAtUtc { get; set; }
    public string ImageBase64 { get; set; } = string.Empty;
    public string ThumbnailBase64 { get; set; } = string.Empty;
}

public sealed class PendingAppUsageSessionState
{
    public string ProcessName { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string? WindowTitle { get; set; }
    public string? IconHash { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
}

public sealed class PendingTimeInvalidation
{
    public Guid ClientSessionId { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class BucketActivitySampleState
{
    public DateTime BucketStart { get; set; }
    public int ActiveSeconds { get; set; }
    public int TotalSeconds { get; set; }
}

/// <summary>
/// What the agent keeps on disk between runs: the running session and the work not yet sent.
/// </summary>
public sealed class AgentPendingState
{
    public ActiveSessionState? ActiveSession { get; set; }
    public List<PendingSessionLifecycleOperation> LifecycleOperations { get; set; } = [];
    public List<PendingActivity> Activities { get; set; } = [];
    public List<List<PendingScreenshot>> ScreenshotBatches { get; set; } = [];
    public List<PendingAppUsageSessionState> AppUsageSessions { get; set; } = [];
    public List<PendingTimeInvalidation> TimeInvalidations { get; set; } = [];
    public List<BucketActivitySampleState> BucketSamples { get; set; } = [];
    public List<BreakPeriod> Breaks { get; set; } = [];
    public DateTime? LastSyncUtc { get; set; }
    public DateTime? BreakStartedAtUtc { get; set; }
    public Guid? BreakProjectId { get; set; }
    public Guid? BreakTaskId { get; set; }
}
