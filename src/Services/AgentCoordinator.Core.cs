using System.Collections.Generic;
using System.Linq;
using System.Net;
using Agent.Abstractions;
using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Runs the agent in the background: the account, the tracked session and its tick, the
/// offline queue and the dashboard snapshot that the windows show.
/// </summary>
public sealed partial class AgentCoordinator
{
    internal static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan SleepGapThreshold = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan AutoResumeThreshold = TimeSpan.FromSeconds(10);
    internal const int MaxRecoveryStaleMinutes = 30;
    private const int RollingActivityWindowSeconds = 300;
    private const int DefaultAutoStopIdleMinutes = 10;
    private const string PolicyViolationEventType = "policy_violation";
    private const string PolicyViolationWarningText = "A tool that simulates activity was detected. Your organization is notified.";
    private const string AutoResumeFailureStatusText = "Could not resume tracking automatically. Start it manually.";
    private static readonly TimeSpan AppUsageMergeGapTolerance = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PolicyAlertDisplayDuration = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PolicyViolationSignalCooldown = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ServerRefreshInterval = TimeSpan.FromSeconds(60);
    private const int ScreenshotBatchSize = 5;

    private readonly AgentSettingsStore _settingsStore;
    private readonly AgentStateStore _stateStore;
    private readonly IDesktopProbe _desktop;
    private readonly TimeSpan _loopPeriod;
    private readonly Random _random = new();
    private readonly CancellationTokenSource _stop = new();

    private AgentSettings? _settings;
    private AgentApiClient? _apiClient;
    private List<ProjectInfo> _projects = [];
    private List<TaskInfo> _tasks = [];
    private List<TimeSession> _serverSessions = [];
    private readonly List<TimeSession> _localEndedSessions = [];
    private List<RecentScreenshot> _recentScreenshots = [];
    private readonly List<BreakPeriod> _breaks = [];

    private ActiveSessionState? _activeSession;
    private TimeSession? _currentSession;
    private Guid? _currentSessionTaskId;
    private Guid? _currentClientSessionId;
    private Guid? _timeEntryId;
    private DateTime? _breakStartedAtUtc;
    private Guid? _breakProjectId;
    private Guid? _breakTaskId;

    private readonly List<PendingSessionLifecycleOperation> _pendingLifecycleOperations = [];
    private readonly List<PendingActivity> _pendingActivities = [];
    private readonly List<List<PendingScreenshot>> _pendingScreenshotBatches = [];
    private readonly List<PendingAppUsageSessionState> _pendingAppUsageSessions = [];
    private readonly List<PendingTimeInvalidation> _pendingTimeInvalidations = [];

    private readonly Queue<(int ObservedSeconds, int ActiveSeconds)> _rollingActivitySamples = new();
    private int _rollingWindowObservedSeconds;
    private int _rollingWindowActiveSeconds;
    private readonly object _bucketActivitySamplesLock = new();
    private readonly Dictionary<DateTime, BucketActivitySample> _bucketActivitySamples = [];
    private DateTime? _lastRecordedBucketStart;

    private DateTime? _idleStartedAtUtc;
    private DateTime? _idleWarnedAtUtc;
    private DateTime? _autoStoppedAtUtc;
    private DateTime? _lastActivityAtUtc;
    private DateTime? _lastHeartbeatAtUtc;
    private DateTime? _lastActivitySnapshotAttemptUtc;
    private DateTime? _lastActivitySnapshotSentUtc;
    private string? _idleAlertText;
    private DateTime? _idleAlertExpiresAtUtc;
    private DateTime? _lastClockTickUtc;
    private DateTime? _lastActivityTickUtc;
    private int _activitySnapshotActiveSeconds;
    private int _activitySnapshotTotalSeconds;

    private bool _isAutoResumeArmed;
    private Guid? _autoResumeProjectId;
    private Guid? _autoResumeTaskId;
    private DateTime? _autoResumeActiveSinceUtc;

    private string? _policyAlertText;
    private DateTime? _policyAlertExpiresAtUtc;
    private SuspiciousToolMatch? _currentSuspiciousToolMatch;
    private readonly Dictionary<string, DateTime> _policyViolationLastSentUtcBySignature = [];
    private List<string> _suspiciousProcessPatterns = SuspiciousToolDetector.DefaultProcessPatterns.ToList();
    private List<string> _suspiciousWindowKeywords = SuspiciousToolDetector.DefaultWindowKeywords.ToList();

    private bool _screenshotsEnabled;
    private int _screenshotIntervalMinutes = 10;
    private DateTime? _screenshotWindowStartUtc;
    private DateTime? _nextScreenshotDueUtc;
    private DateTime? _lastScreenshotUtc;

    private string? _latestVersion;
    private string? _minSupportedVersion;
    private string? _updateMessage;
    private string? _updateDownloadUrl;

    private string _statusText = "Idle";
    private string _connectionStatus = "Disconnected";
    private DateTime? _lastSyncUtc;
    private DateTime? _lastServerRefreshUtc;
    private string? _recoveryBannerText;
    private DateTime? _recoveryBannerExpiresAtUtc;
    private string? _taskActionMessage;
    private TimelinePeriod _timelinePeriod = TimelinePeriod.Day;
    private DateTime _timelineAnchor = DateTime.Today;
    private bool _isFlushing;
    private Task? _tickLoop;

    /// <summary>
    /// The loop period is how often the tick runs by itself; an infinite period leaves the tick to
    /// the caller.
    /// </summary>
    public AgentCoordinator(AgentSettingsStore settingsStore, AgentStateStore stateStore, IDesktopProbe desktop, TimeSpan? loopPeriod = null)
    {
        _settingsStore = settingsStore;
        _stateStore = stateStore;
        _desktop = desktop;
        _loopPeriod = loopPeriod ?? TickInterval;
    }

    public event Action<AgentSnapshot>? StateChanged;

    public AgentSettings? CurrentSettings => _settings;

    public bool IsSignedIn => _settings is not null && HasValidCredentials(_settings);

    public string SignedInEmail => IsSignedIn ? _settings!.AgentEmail ?? string.Empty : string.Empty;

    private bool IsRunning => _activeSession is not null;

    public async Task InitializeAsync()
    {
        _settings = _settingsStore.Load() ?? new AgentSettings();
        if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl) && AgentRuntimeIdentity.ConfiguredApiBaseUrl is { Length: > 0 } configured)
        {
            _settings.ApiBaseUrl = AgentSettings.NormalizeApiBaseUrl(configured);
        }

        var saved = _stateStore.Load() ?? new AgentPendingState();
        _pendingLifecycleOperations.AddRange(saved.LifecycleOperations);
        _pendingActivities.AddRange(saved.Activities);
        _pendingScreenshotBatches.AddRange(saved.ScreenshotBatches);
        _pendingAppUsageSessions.AddRange(saved.AppUsageSessions);
        _pendingTimeInvalidations.AddRange(saved.TimeInvalidations);
        _breaks.AddRange(saved.Breaks.Where(b => b.EndLocal > DateTime.Today.AddDays(-31)));
        _lastSyncUtc = saved.LastSyncUtc;
        // A break taken before a restart goes on; Resume starts its project and task.
        (_breakStartedAtUtc, _breakProjectId, _breakTaskId) = (saved.BreakStartedAtUtc, saved.BreakProjectId, saved.BreakTaskId);
        _statusText = _breakStartedAtUtc.HasValue ? "On break" : _statusText;
        RestoreBucketActivitySamples(saved.BucketSamples);

        if (IsSignedIn)
        {
            CreateApiClient();
            await RefreshServerDataAsync();
            RestoreCurrentWorkSelection();
        }

        if (saved.ActiveSession is not null)
        {
            await RecoverActiveSessionAsync(saved.ActiveSession, DateTime.UtcNow);
        }

        // What an earlier run left queued is sent now rather than at the first tick.
        await FlushPendingAsync();
        SavePendingState();
        OnStateChanged();
        if (_loopPeriod != Timeout.InfiniteTimeSpan)
        {
            _tickLoop = RunTickLoopAsync();
        }
    }

    public async Task ApplySettingsAsync(AgentSettings settings)
    {
        settings.ThemePreference = AgentSettings.NormalizeThemePreference(_settings?.ThemePreference ?? settings.ThemePreference);
        settings.HiddenProjectIds = _settings?.HiddenProjectIds ?? [];
        _settings = settings;
        if (!IsRunning && _breakStartedAtUtc is null)
        {
            _statusText = "Idle";
        }
        _settingsStore.Save(settings);
        CreateApiClient();
        await RefreshServerDataAsync();
        await FlushPendingAsync();
        OnStateChanged();
    }

    public async Task SignOutAsync()
    {
        if (IsRunning || _breakStartedAtUtc.HasValue)
        {
            await StopTimerAsync();
        }

        if (_settings is not null)
        {
            _settings = new AgentSettings { ApiBaseUrl = _settings.ApiBaseUrl, ThemePreference = _settings.ThemePreference };
            _settingsStore.Save(_settings);
        }

        _apiClient?.Dispose();
        _apiClient = null;
        _projects = [];
        _tasks = [];
        _serverSessions = [];
        _localEndedSessions.Clear();
        _recentScreenshots = [];
        _screenshotsEnabled = false;
        _isAutoResumeArmed = false;
        _autoResumeActiveSinceUtc = null;
        ResetIdleLifecycle();
        ResetPolicyViolationState(clearRules: true);
        _connectionStatus = "Disconnected";
        _statusText = "Signed out";
        OnStateChanged();
    }

    public void UpdateThemePreference(string preference)
    {
        _settings ??= new AgentSettings();
        _settings.ThemePreference = AgentSettings.NormalizeThemePreference(preference);
        _settingsStore.Save(_settings);
    }

    public async Task StartTimerAsync(Guid? projectId, Guid? taskId)
    {
        if (IsRunning || !IsSignedIn)
        {
            return;
        }

        var nowUtc = DateTime.UtcNow;
        EndBreak(nowUtc);
        BeginSession(projectId, taskId, nowUtc);
        _statusText = "Tracking";
        SavePendingState();
        OnStateChanged();
        await FlushPendingAsync();
        // The sent queue shows at once rather than at the next tick.
        OnStateChanged();
    }

    public async Task StopTimerAsync()
    {
        var nowUtc = DateTime.UtcNow;
        if (!IsRunning)
        {
            if (_breakStartedAtUtc.HasValue)
            {
                EndBreak(nowUtc);
                _statusText = "Stopped";
                SavePendingState();
                OnStateChanged();
            }

            return;
        }

        EndSession(nowUtc);
        _statusText = "Stopped";
        SavePendingState();
        OnStateChanged();
        await FlushPendingAsync();
        await RefreshSessionsAsync();
    }

    /// <summary>
    /// A break ends the running session; Resume starts a new one on the same project and task.
    /// The time between them shows as a break.
    /// </summary>
    public async Task StartBreakAsync()
    {
        if (!IsRunning)
        {
            return;
        }

        var nowUtc = DateTime.UtcNow;
        _breakProjectId = _activeSession!.ProjectId;
        _breakTaskId = _activeSession.TaskItemId;
        EndSession(nowUtc);
        _breakStartedAtUtc = nowUtc;
        _statusText = "On break";
        SavePendingState();
        OnStateChanged();
        await FlushPendingAsync();
        OnStateChanged();
    }

    public async Task ResumeFromBreakAsync()
    {
        if (!_breakStartedAtUtc.HasValue)
        {
            return;
        }

        await StartTimerAsync(_breakProjectId, _breakTaskId);
    }

    public void SetTimeline(TimelinePeriod period, DateTime anchor)
    {
        _timelinePeriod = period;
        // The anchor never moves past today.
        _timelineAnchor = anchor.Date > DateTime.Today ? DateTime.Today : anchor.Date;
        OnStateChanged();
        _ = RefreshSessionsAsync();
    }

    public void SelectProject(Guid projectId)
    {
        if (_settings is null || _settings.ProjectId == projectId)
        {
            return;
        }

        _settings.ProjectId = projectId;
        if (_settings.TaskItemId is { } taskId && _tasks.All(t => t.Id != taskId || t.ProjectId != projectId))
        {
            _settings.TaskItemId = null;
        }

        _settingsStore.Save(_settings);
        OnStateChanged();
    }

    public void SelectTask(Guid taskId)
    {
        var task = _tasks.FirstOrDefault(t => t.Id == taskId);
        if (_settings is null || task is null || _settings.TaskItemId == taskId)
        {
            return;
        }

        _settings.TaskItemId = taskId;
        _settings.ProjectId = task.ProjectId;
        _settingsStore.Save(_settings);
        OnStateChanged();
    }

    public void HideProject(Guid projectId)
    {
        if (_settings is null)
        {
            return;
        }

        if (!_settings.HiddenProjectIds.Contains(projectId))
        {
            _settings.HiddenProjectIds.Add(projectId);
        }

        _projects = _projects.Where(p => p.Id != projectId).ToList();
        _tasks = _tasks.Where(t => t.ProjectId != projectId).ToList();
        EnsureValidProjectAndTaskSelection(_settings, _projects, _tasks);
        _settingsStore.Save(_settings);
        OnStateChanged();
    }

    public Task AddProjectAsync(string name) => RunTaskActionAsync("Project added.", "Could not add the project", async client =>
    {
        var project = await client.CreateProjectAsync(name.Trim());
        if (project is not null && _settings is not null)
        {
            _settings.ProjectId = project.Id;
            _settings.TaskItemId = null;
        }
    });

    public Task AddTaskAsync(string title, Guid projectId) => RunTaskActionAsync("Task added.", "Could not add the task", async client =>
    {
        var task = await client.CreateTaskAsync(projectId, title.Trim());
        if (task is not null && _settings is not null)
        {
            _settings.ProjectId = task.ProjectId;
            _settings.TaskItemId = task.Id;
        }
    });

    public Task RenameTaskAsync(Guid taskId, string title) =>
        RunTaskActionAsync("Task renamed.", "Could not rename the task", client => client.RenameTaskAsync(taskId, title.Trim()));

    public Task DeleteTaskAsync(Guid taskId) =>
        RunTaskActionAsync("Task deleted.", "Could not delete the task", client => client.DeleteTaskAsync(taskId));

    public Task MarkTaskDoneAsync(Guid taskId) =>
        RunTaskActionAsync("Task marked done.", "Could not mark the task done", client => client.SetTaskStatusAsync(taskId, "Done"));

    public Task StartTaskAsync(Guid taskId) => RunTaskActionAsync("Task started.", "Could not start the task", async client =>
    {
        await client.SetTaskStatusAsync(taskId, "InProgress");
        if (_settings is not null && _tasks.FirstOrDefault(t => t.Id == taskId) is { } task)
        {
            _settings.ProjectId = task.ProjectId;
            _settings.TaskItemId = task.Id;
        }
    });

    public (TaskInfo Task, string ProjectName)? FindOtherTaskInProgress(Guid taskId)
    {
        var task = _tasks.FirstOrDefault(t =>
            t.Id != taskId && string.Equals(t.Status, "InProgress", StringComparison.OrdinalIgnoreCase));
        if (task is null)
        {
            return null;
        }

        return (task, _projects.FirstOrDefault(p => p.Id == task.ProjectId)?.Name ?? string.Empty);
    }

    public void ClearTaskActionMessage()
    {
        if (_taskActionMessage is null)
        {
            return;
        }

        _taskActionMessage = null;
        OnStateChanged();
    }

    public async Task<byte[]?> GetScreenshotImageAsync(Guid screenshotId)
    {
        if (_apiClient is null)
        {
            return null;
        }

        try
        {
            return await _apiClient.GetScreenshotImageAsync(screenshotId);
        }
        catch (HttpRequestException ex)
        {
            AgentLog.Error("Failed loading a screenshot.", ex);
            return null;
        }
    }

    /// <summary>
    /// Stops the tick and saves the state; the running session stays saved so the next start
    /// recovers it. Gives up waiting for the server after the timeout.
    /// </summary>
    public async Task ShutdownAsync(TimeSpan timeout)
    {
        _stop.Cancel();
        SavePendingState();
        try
        {
            await FlushPendingAsync().WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
            AgentLog.Info("Shutdown sync timed out; the queue stays saved.");
        }

        SavePendingState();
    }

    /// <summary>
    /// Before an installer replaces the agent: tracking stops and everything is saved.
    /// </summary>
    public async Task PrepareForUpdateAsync()
    {
        await StopTimerAsync();
        await ShutdownAsync(TimeSpan.FromSeconds(5));
    }

    public void Dispose()
    {
        _stop.Cancel();
        _apiClient?.Dispose();
    }

    private async Task RunTickLoopAsync()
    {
        using var timer = new PeriodicTimer(_loopPeriod);
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                try
                {
                    await TickAsync(DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    AgentLog.Error("Tick failed.", ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// One beat of the agent: clock gaps, activity and idle, app usage and policy, screenshots,
    /// then the queue and the server's data.
    /// </summary>
    internal async Task TickAsync(DateTime nowUtc)
    {
        if (IsRunning && ShouldSplitLiveSessionAfterClockGap(_lastClockTickUtc, nowUtc, SleepGapThreshold))
        {
            SplitLiveSessionAfterClockGap(nowUtc);
        }

        _lastClockTickUtc = nowUtc;
        var idleTime = _desktop.GetIdleTime();
        // Without an idle provider every tick counts as active.
        var isActiveNow = idleTime is null || idleTime.Value < TickInterval + TimeSpan.FromSeconds(1);

        if (IsRunning)
        {
            AccountActivityTick(nowUtc, isActiveNow);
            await HandleIdleEventAsync(ResolveIdleEvent(isActiveNow, nowUtc), nowUtc);
        }
        else if (_isAutoResumeArmed)
        {
            await HandleIdleEventAsync(ResolveIdleEvent(isActiveNow, nowUtc), nowUtc);
            _autoResumeActiveSinceUtc = isActiveNow ? _autoResumeActiveSinceUtc ?? nowUtc : null;
            if (ShouldTriggerAutoResume(_autoResumeActiveSinceUtc, nowUtc, AutoResumeThreshold))
            {
                _autoResumeActiveSinceUtc = null;
                await TryAutoResumeAsync(_stop.Token);
            }
        }

        SuspiciousToolMatch? match = null;
        if (IsRunning && _desktop.GetForegroundWindow() is { } window)
        {
            AddOrMergePendingAppUsageSession(new PendingAppUsageSessionState
            {
                ProcessName = window.ProcessName,
                AppName = window.AppName,
                WindowTitle = window.WindowTitle,
                StartUtc = nowUtc - TickInterval,
                EndUtc = nowUtc
            });
            match = SuspiciousToolDetector.Detect(window.ProcessName, window.WindowTitle, _suspiciousProcessPatterns, _suspiciousWindowKeywords);
        }

        UpdateSuspiciousToolState(match, nowUtc);
        await TrySendSuspiciousToolPolicySignalAsync(nowUtc, _stop.Token);

        if (IsRunning)
        {
            CaptureScreenshotIfDue(nowUtc);
        }

        if (_idleAlertExpiresAtUtc <= nowUtc)
        {
            _idleAlertText = null;
            _idleAlertExpiresAtUtc = null;
        }

        if (_recoveryBannerExpiresAtUtc <= nowUtc)
        {
            ClearRecoveryBanner();
        }

        await FlushPendingAsync(nowUtc);
        if (_apiClient is not null && (_lastServerRefreshUtc is null || nowUtc - _lastServerRefreshUtc >= ServerRefreshInterval))
        {
            await RefreshServerDataAsync();
        }

        OnStateChanged();
    }

    private void AccountActivityTick(DateTime nowUtc, bool isActiveNow)
    {
        var state = _activeSession!;
        var (tickSeconds, accountedEndUtc) = ResolveActivityTick(nowUtc, _lastActivityTickUtc, state.StartedAtUtc, TickInterval, SleepGapThreshold);
        _lastActivityTickUtc = accountedEndUtc;
        state.TotalSeconds += tickSeconds;
        _activitySnapshotTotalSeconds += tickSeconds;
        if (isActiveNow)
        {
            state.ActiveSeconds += tickSeconds;
            _activitySnapshotActiveSeconds += tickSeconds;
            _lastActivityAtUtc = nowUtc;
            state.LastActivityAtUtc = nowUtc;
        }

        TrackRollingActivitySample(isActiveNow, tickSeconds);
        RecordBucketActivitySample(nowUtc.ToLocalTime(), isActiveNow, tickSeconds);

        if (_lastHeartbeatAtUtc is null || nowUtc - _lastHeartbeatAtUtc >= HeartbeatInterval)
        {
            _lastHeartbeatAtUtc = nowUtc;
            state.LastHeartbeatAtUtc = nowUtc;
            _lastActivitySnapshotAttemptUtc = nowUtc;
            QueueActivitySnapshot(state, nowUtc);
            _ = SendHeartbeatAsync(state, nowUtc);
            SavePendingState();
        }
    }

    private async Task SendHeartbeatAsync(ActiveSessionState state, DateTime nowUtc)
    {
        if (_apiClient is null || state.ServerTimeEntryId is null)
        {
            return;
        }

        try
        {
            await _apiClient.SendHeartbeatAsync(state.ClientSessionId, state.ServerTimeEntryId, nowUtc, CurrentActivityPercent);
        }
        catch (HttpRequestException ex)
        {
            AgentLog.Error("Heartbeat failed.", ex);
        }
    }

    /// <summary>
    /// Idle events go to the server as they happen. Auto-stop ends the session now and sends the
    /// idle time as an invalidation.
    /// </summary>
    private async Task HandleIdleEventAsync(string? idleEvent, DateTime nowUtc)
    {
        if (idleEvent is null)
        {
            return;
        }

        var idleStartedAtUtc = _idleStartedAtUtc;
        // Auto-stop ends the session below: the event still names the session it stopped.
        var eventClientSessionId = _currentClientSessionId;
        var eventTimeEntryId = _timeEntryId;
        if (idleEvent == "auto_stop" && IsRunning)
        {
            _autoResumeProjectId = _activeSession!.ProjectId;
            _autoResumeTaskId = _activeSession.TaskItemId;
            var clientSessionId = _activeSession.ClientSessionId;
            _activeSession.AutoStoppedAtUtc = nowUtc;
            EndSession(nowUtc);
            _pendingTimeInvalidations.Add(new PendingTimeInvalidation
            {
                ClientSessionId = clientSessionId,
                StartUtc = idleStartedAtUtc ?? nowUtc,
                EndUtc = nowUtc,
                Reason = "idle"
            });
            _isAutoResumeArmed = true;
            _autoResumeActiveSinceUtc = null;
            _statusText = "Tracking auto-stopped after inactivity.";
            SavePendingState();
        }
        else if (idleEvent == "idle_cleared" && !IsRunning && !_isAutoResumeArmed)
        {
            return;
        }

        if (_apiClient is null)
        {
            return;
        }

        try
        {
            await _apiClient.SendIdleUpdateAsync(
                isIdle: idleEvent != "idle_cleared",
                occurredAtUtc: nowUtc,
                clientSessionId: eventClientSessionId,
                timeEntryId: eventTimeEntryId,
                eventType: idleEvent,
                idleMinutesBeforeReset: idleStartedAtUtc.HasValue ? (int)(nowUtc - idleStartedAtUtc.Value).TotalMinutes : null,
                suspiciousProcessName: null,
                suspiciousWindowTitle: null,
                cancellationToken: _stop.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            AgentLog.Error($"Failed sending idle event {idleEvent}.", ex);
        }
    }

    /// <summary>
    /// After a sleep the live session ends at its last accounted signal and a new one starts now
    /// on the same project and task.
    /// </summary>
    private void SplitLiveSessionAfterClockGap(DateTime nowUtc)
    {
        var state = _activeSession!;
        var boundaryUtc = ResolveLiveSessionSleepBoundaryUtc(
            _lastClockTickUtc, _lastHeartbeatAtUtc, _lastActivityAtUtc, state.LastAcceptedCaptureUtc, state.StartedAtUtc, nowUtc);
        var projectId = state.ProjectId;
        var taskId = state.TaskItemId;
        EndSession(boundaryUtc);
        BeginSession(projectId, taskId, nowUtc);
        SetRecoveryBanner("The computer was asleep. Tracking went on as a new session when it woke.", 10);
        SavePendingState();
    }

    internal static DateTime ScheduleScreenshotMoment(DateTime windowStartUtc, int intervalMinutes, double randomFraction)
    {
        var interval = TimeSpan.FromMinutes(Math.Max(1, intervalMinutes));
        return windowStartUtc + TimeSpan.FromTicks((long)(interval.Ticks * Math.Clamp(randomFraction, 0, 0.999)));
    }

    /// <summary>
    /// One screenshot at a random moment of each interval window, counted from the session's
    /// start.
    /// </summary>
    private void CaptureScreenshotIfDue(DateTime nowUtc)
    {
        if (!_screenshotsEnabled || !_desktop.SupportsScreenshots)
        {
            return;
        }

        var interval = TimeSpan.FromMinutes(Math.Max(1, _screenshotIntervalMinutes));
        // A moment drawn near a window's end that passed between two ticks is taken now, before
        // the window moves on.
        var overdue = _nextScreenshotDueUtc is { } due && nowUtc >= due;
        if (!overdue && (_screenshotWindowStartUtc is null || nowUtc >= _screenshotWindowStartUtc + interval))
        {
            var windowStart = _screenshotWindowStartUtc ?? _activeSession!.StartedAtUtc;
            while (nowUtc >= windowStart + interval)
            {
                windowStart += interval;
            }

            _screenshotWindowStartUtc = windowStart;
            _nextScreenshotDueUtc = ScheduleScreenshotMoment(windowStart, _screenshotIntervalMinutes, _random.NextDouble());
        }

        if (_nextScreenshotDueUtc is null || nowUtc < _nextScreenshotDueUtc)
        {
            return;
        }

        _nextScreenshotDueUtc = null;
        if (_desktop.CaptureScreen() is not { } capture)
        {
            AgentLog.Info("Screen capture failed; tracking goes on.");
            return;
        }

        var screenshot = new PendingScreenshot
        {
            Id = Guid.NewGuid(),
            ClientSessionId = _activeSession!.ClientSessionId,
            CapturedAtUtc = nowUtc,
            ImageBase64 = Convert.ToBase64String(capture.Image),
            ThumbnailBase64 = Convert.ToBase64String(capture.Thumbnail)
        };
        if (_pendingScreenshotBatches.Count == 0 || _pendingScreenshotBatches[^1].Count >= ScreenshotBatchSize)
        {
            _pendingScreenshotBatches.Add([]);
        }

        _pendingScreenshotBatches[^1].Add(screenshot);
        _lastScreenshotUtc = nowUtc;
        _activeSession.LastAcceptedCaptureUtc = nowUtc;
        SavePendingState();
    }

    private void BeginSession(Guid? projectId, Guid? taskId, DateTime nowUtc)
    {
        _activeSession = new ActiveSessionState
        {
            ClientSessionId = Guid.NewGuid(),
            ProjectId = projectId,
            TaskItemId = taskId,
            StartTime = nowUtc.ToLocalTime(),
            StartedAtUtc = nowUtc
        };
        _pendingLifecycleOperations.Add(new PendingSessionLifecycleOperation
        {
            OperationType = "start_session",
            ClientSessionId = _activeSession.ClientSessionId,
            ProjectId = projectId,
            TaskItemId = taskId,
            OccurredAtUtc = nowUtc
        });
        AdoptActiveSession(_activeSession, _activeSession.StartTime);
    }

    private void AdoptActiveSession(ActiveSessionState state, DateTime startLocal)
    {
        _activeSession = state;
        _currentSession = new TimeSession
        {
            Id = state.ServerTimeEntryId ?? Guid.Empty,
            ClientSessionId = state.ClientSessionId,
            StartTime = startLocal,
            IsOpen = true
        };
        _currentSessionTaskId = state.TaskItemId;
        _currentClientSessionId = state.ClientSessionId;
        _timeEntryId = state.ServerTimeEntryId;
        _lastActivityTickUtc = null;
        _screenshotWindowStartUtc = null;
        _nextScreenshotDueUtc = null;
        _isAutoResumeArmed = false;
        _activitySnapshotActiveSeconds = 0;
        _activitySnapshotTotalSeconds = 0;
        ResetRollingActivityWindow();
        ResetIdleLifecycle();
        _lastActivityAtUtc = state.LastActivityAtUtc;
        _lastHeartbeatAtUtc = state.LastHeartbeatAtUtc;
    }

    private void EndSession(DateTime endUtc)
    {
        var state = _activeSession!;
        if (_activitySnapshotTotalSeconds > 0)
        {
            QueueActivitySnapshot(state, endUtc);
        }

        QueueEndSession(state, endUtc);
        _localEndedSessions.Add(BuildRecoveredEndedSession(state, state.ClientSessionId, endUtc));
        _activeSession = null;
        _currentSession = null;
        _currentSessionTaskId = null;
        _currentClientSessionId = null;
        _timeEntryId = null;
        _lastActivitySnapshotSentUtc = null;
    }

    /// <summary>
    /// The activity counted since the last snapshot goes to the queue as one interval.
    /// </summary>
    private void QueueActivitySnapshot(ActiveSessionState state, DateTime endUtc)
    {
        _pendingActivities.Add(new PendingActivity
        {
            ClientSessionId = state.ClientSessionId,
            StartUtc = _lastActivitySnapshotSentUtc ?? state.StartedAtUtc,
            EndUtc = endUtc,
            ActiveSeconds = _activitySnapshotActiveSeconds,
            TotalSeconds = _activitySnapshotTotalSeconds
        });
        _lastActivitySnapshotSentUtc = endUtc;
        _activitySnapshotActiveSeconds = 0;
        _activitySnapshotTotalSeconds = 0;
    }

    private void QueueEndSession(ActiveSessionState state, DateTime endUtc)
    {
        _pendingLifecycleOperations.Add(new PendingSessionLifecycleOperation
        {
            OperationType = "end_session",
            ClientSessionId = state.ClientSessionId,
            TimeEntryId = state.ServerTimeEntryId,
            ProjectId = state.ProjectId,
            TaskItemId = state.TaskItemId,
            OccurredAtUtc = endUtc,
            TotalSeconds = state.TotalSeconds,
            ActiveSeconds = state.ActiveSeconds
        });
    }

    private void EndBreak(DateTime nowUtc)
    {
        if (_breakStartedAtUtc is { } startedUtc)
        {
            _breaks.Add(new BreakPeriod(startedUtc.ToLocalTime(), nowUtc.ToLocalTime()));
        }

        _breakStartedAtUtc = null;
    }

    /// <summary>
    /// A session saved by an earlier run goes on, goes on as a new session after a long gap, or is
    /// closed at its last signal when too old.
    /// </summary>
    private async Task RecoverActiveSessionAsync(ActiveSessionState state, DateTime nowUtc)
    {
        if (!ShouldRecoverActiveSession(state, _pendingLifecycleOperations, nowUtc, MaxRecoveryStaleMinutes))
        {
            var endQueued = _pendingLifecycleOperations.Any(x =>
                x.ClientSessionId == state.ClientSessionId && x.OperationType == "end_session");
            if (!endQueued)
            {
                var signalUtc = GetRecoverySignalUtc(state) ?? nowUtc;
                QueueEndSession(state, signalUtc);
                _localEndedSessions.Add(BuildRecoveredEndedSession(state, state.ClientSessionId, signalUtc));
                SetRecoveryBanner("A session left running was closed at its last recorded activity.", 10);
            }

            return;
        }

        if (ShouldSplitRecoveredSession(state, nowUtc, SleepGapThreshold))
        {
            var signalUtc = GetRecoverySignalUtc(state)!.Value;
            QueueEndSession(state, signalUtc);
            _localEndedSessions.Add(BuildRecoveredEndedSession(state, state.ClientSessionId, signalUtc));
            if (IsSignedIn)
            {
                BeginSession(state.ProjectId, state.TaskItemId, nowUtc);
                _statusText = "Tracking";
            }

            SetRecoveryBanner("The previous session was closed at its last activity and tracking went on as a new session.", 10);
            await FlushPendingAsync();
            return;
        }

        AdoptActiveSession(state, BuildRecoveredSessionStartTime(nowUtc.ToLocalTime(), state));
        _statusText = "Tracking";
        SetRecoveryBanner("Tracking was recovered after the agent restarted.", 10);
        await FlushPendingAsync();
    }

    private void SetRecoveryBanner(string text, int minutes)
    {
        _recoveryBannerText = text;
        _recoveryBannerExpiresAtUtc = DateTime.UtcNow.AddMinutes(minutes);
    }

    private void ClearRecoveryBanner()
    {
        _recoveryBannerText = null;
        _recoveryBannerExpiresAtUtc = null;
    }

    private void CancelAutoResumeWithBanner(string bannerText, string? statusText, int bannerMinutes)
    {
        _isAutoResumeArmed = false;
        _autoResumeActiveSinceUtc = null;
        SetRecoveryBanner(bannerText, bannerMinutes);
        if (statusText is not null)
        {
            _statusText = statusText;
        }

        OnStateChanged();
    }

    private void CreateApiClient()
    {
        _apiClient?.Dispose();
        _apiClient = new AgentApiClient(_settings!, renewed => _settingsStore.Save(renewed));
    }

    private async Task RunTaskActionAsync(string doneMessage, string failurePrefix, Func<AgentApiClient, Task> action)
    {
        if (_apiClient is null)
        {
            return;
        }

        try
        {
            await action(_apiClient);
            _taskActionMessage = doneMessage;
            _connectionStatus = "Connected";
            _settingsStore.Save(_settings!);
            await LoadProjectsAndTasksAsync(showErrors: true);
        }
        catch (HttpRequestException ex)
        {
            AgentLog.Error(failurePrefix + ".", ex);
            _taskActionMessage = $"{failurePrefix}: {(ex.StatusCode.HasValue ? ex.Message : "the server could not be reached.")}";
        }

        OnStateChanged();
    }

    /// <summary>
    /// Loads projects and tasks, leaves out hidden projects and repairs the saved selection.
    /// </summary>
    private async Task LoadProjectsAndTasksAsync(bool showErrors)
    {
        if (_apiClient is null || _settings is null)
        {
            return;
        }

        try
        {
            var projects = await _apiClient.GetProjectsAsync();
            var tasks = await _apiClient.GetTasksAsync();
            _projects = projects.Where(p => !_settings.HiddenProjectIds.Contains(p.Id)).ToList();
            _tasks = tasks.Where(t => _projects.Any(p => p.Id == t.ProjectId)).ToList();
            if (EnsureValidProjectAndTaskSelection(_settings, _projects, _tasks))
            {
                _settingsStore.Save(_settings);
            }

            _connectionStatus = "Connected";
        }
        catch (HttpRequestException ex)
        {
            AgentLog.Error("Failed loading projects and tasks.", ex);
            _connectionStatus = "Disconnected";
            if (showErrors)
            {
                _taskActionMessage = "Could not load projects and tasks from the server.";
            }
        }
    }

    private async Task RefreshServerDataAsync()
    {
        if (_apiClient is null || _settings is null)
        {
            return;
        }

        _lastServerRefreshUtc = DateTime.UtcNow;
        try
        {
            if (await _apiClient.GetConfigAsync() is { } config)
            {
                ApplyServerConfig(config);
            }

            _recentScreenshots = await _apiClient.GetRecentScreenshotsAsync();
        }
        catch (HttpRequestException ex)
        {
            AgentLog.Error("Failed loading the organization's settings.", ex);
            _connectionStatus = "Disconnected";
            return;
        }

        await LoadProjectsAndTasksAsync(showErrors: false);
        await RefreshSessionsAsync();
    }

    private void ApplyServerConfig(AgentServerConfig config)
    {
        _screenshotsEnabled = config.ScreenshotsEnabled;
        _screenshotIntervalMinutes = Math.Max(1, config.ScreenshotIntervalMinutes);
        // A server that leaves the idle minutes out keeps the agent's defaults.
        _settings!.IdleWarnMinutes = config.IdleWarnMinutes > 0 ? config.IdleWarnMinutes : null;
        _settings.AutoStopIdleMinutes = config.AutoStopIdleMinutes > 0 ? config.AutoStopIdleMinutes : null;
        _settings.StandardWorkdayMinutes = config.StandardWorkdayMinutes > 0 ? config.StandardWorkdayMinutes : 480;
        _suspiciousProcessPatterns = config.SuspiciousProcessPatterns?.ToList() ?? SuspiciousToolDetector.DefaultProcessPatterns.ToList();
        _suspiciousWindowKeywords = config.SuspiciousWindowKeywords?.ToList() ?? SuspiciousToolDetector.DefaultWindowKeywords.ToList();
        _latestVersion = config.LatestVersion;
        _minSupportedVersion = config.MinSupportedVersion;
        _updateMessage = config.UpdateMessage;
        _updateDownloadUrl = config.UpdateDownloadUrl;
        AgentProductionMode.TargetVersion = config.LatestVersion;
        AgentProductionMode.ApplicationSha256 = config.UpdateSha256;
        _connectionStatus = "Connected";
    }

    /// <summary>
    /// Fetches the sessions of today and of the chosen timeline period.
    /// </summary>
    private async Task RefreshSessionsAsync()
    {
        if (_apiClient is null)
        {
            return;
        }

        var fromLocal = DashboardSnapshotBuilder.GetPeriodStart(_timelinePeriod, _timelineAnchor);
        var toLocal = DashboardSnapshotBuilder.GetPeriodEndExclusive(_timelinePeriod, _timelineAnchor);
        fromLocal = fromLocal < DateTime.Today ? fromLocal : DateTime.Today;
        toLocal = toLocal > DateTime.Today.AddDays(1) ? toLocal : DateTime.Today.AddDays(1);
        try
        {
            _serverSessions = await _apiClient.GetSessionsAsync(fromLocal.ToUniversalTime(), toLocal.ToUniversalTime());
            _connectionStatus = "Connected";
            OnStateChanged();
        }
        catch (HttpRequestException ex)
        {
            AgentLog.Error("Failed loading sessions.", ex);
            _connectionStatus = "Disconnected";
        }
    }

    /// <summary>
    /// Sends the queue in order: session starts and ends, activity, screenshots, app usage and
    /// time invalidations. An unreachable server keeps the rest for later; an item the server
    /// refuses outright is dropped.
    /// </summary>
    private async Task FlushPendingAsync(DateTime? nowUtc = null)
    {
        if (_apiClient is null || _isFlushing || CountPending().Total == 0)
        {
            return;
        }

        _isFlushing = true;
        var client = _apiClient;
        try
        {
            while (_pendingLifecycleOperations.Count > 0)
            {
                var operation = _pendingLifecycleOperations[0];
                await SendOrDropAsync(async () =>
                {
                    if (operation.OperationType == "start_session")
                    {
                        var timeEntryId = await client.StartSessionAsync(operation);
                        ApplyServerTimeEntryId(operation.ClientSessionId, timeEntryId);
                    }
                    else
                    {
                        operation.TimeEntryId ??= FindServerTimeEntryId(operation.ClientSessionId);
                        await client.EndSessionAsync(operation);
                    }
                });
                _pendingLifecycleOperations.RemoveAt(0);
            }

            if (_pendingActivities.Count > 0)
            {
                var activities = _pendingActivities.ToList();
                await SendOrDropAsync(() => client.SendActivitiesAsync(activities));
                _pendingActivities.RemoveRange(0, activities.Count);
            }

            if (_pendingScreenshotBatches.Count > 0)
            {
                while (_pendingScreenshotBatches.Count > 0)
                {
                    var batch = _pendingScreenshotBatches[0];
                    await SendOrDropAsync(() => client.UploadScreenshotsAsync(batch));
                    _pendingScreenshotBatches.RemoveAt(0);
                }

                // The tiles are read again once, after the last batch.
                _recentScreenshots = await client.GetRecentScreenshotsAsync();
            }

            // App usage is sent once its sessions can no longer be extended.
            var closedAppUsage = _pendingAppUsageSessions.Where(x => x.EndUtc < (nowUtc ?? DateTime.UtcNow) - AppUsageMergeGapTolerance).ToList();
            if (closedAppUsage.Count > 0)
            {
                await SendOrDropAsync(() => client.SendAppUsageAsync(closedAppUsage));
                _pendingAppUsageSessions.RemoveAll(closedAppUsage.Contains);
            }

            if (_pendingTimeInvalidations.Count > 0)
            {
                var invalidations = _pendingTimeInvalidations.ToList();
                await SendOrDropAsync(() => client.SendTimeInvalidationsAsync(invalidations));
                _pendingTimeInvalidations.RemoveRange(0, invalidations.Count);
            }

            MarkSyncSuccess();
            _connectionStatus = "Connected";
        }
        catch (HttpRequestException ex)
        {
            AgentLog.Error("Sync failed; the queue is kept for later.", ex);
            _connectionStatus = "Disconnected";
        }
        finally
        {
            _isFlushing = false;
            SavePendingState();
        }
    }

    private static async Task SendOrDropAsync(Func<Task> send)
    {
        try
        {
            await send();
        }
        catch (HttpRequestException ex) when (ex.StatusCode is { } status && (int)status is >= 400 and < 500
                                              && status is not (HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests))
        {
            AgentLog.Error("The server refused a queued item; it is dropped.", ex);
        }
    }

    private void ApplyServerTimeEntryId(Guid clientSessionId, Guid timeEntryId)
    {
        if (timeEntryId == Guid.Empty)
        {
            return;
        }

        if (_activeSession?.ClientSessionId == clientSessionId)
        {
            _activeSession.ServerTimeEntryId = timeEntryId;
            _activeSession.StartSynced = true;
            _timeEntryId = timeEntryId;
            _currentSession!.Id = timeEntryId;
        }

        foreach (var operation in _pendingLifecycleOperations.Where(x => x.ClientSessionId == clientSessionId))
        {
            operation.TimeEntryId = timeEntryId;
        }
    }

    private Guid? FindServerTimeEntryId(Guid clientSessionId) =>
        _serverSessions.FirstOrDefault(s => s.ClientSessionId == clientSessionId)?.Id;

    private PendingCounts CountPending() => new(
        _pendingLifecycleOperations.Count,
        _pendingActivities.Count,
        _pendingScreenshotBatches.Count,
        _pendingAppUsageSessions.Count,
        _pendingTimeInvalidations.Count);

    private void SavePendingState()
    {
        try
        {
            _stateStore.Save(new AgentPendingState
            {
                ActiveSession = _activeSession,
                LifecycleOperations = _pendingLifecycleOperations.ToList(),
                Activities = _pendingActivities.ToList(),
                ScreenshotBatches = _pendingScreenshotBatches.ToList(),
                AppUsageSessions = _pendingAppUsageSessions.ToList(),
                TimeInvalidations = _pendingTimeInvalidations.ToList(),
                BucketSamples = GetBucketActivitySamplesSnapshot()
                    .Select(x => new BucketActivitySampleState { BucketStart = x.Key, ActiveSeconds = x.Value.ActiveSeconds, TotalSeconds = x.Value.TotalSeconds })
                    .ToList(),
                Breaks = _breaks.ToList(),
                LastSyncUtc = _lastSyncUtc,
                BreakStartedAtUtc = _breakStartedAtUtc,
                BreakProjectId = _breakProjectId,
                BreakTaskId = _breakTaskId
            });
        }
        catch (IOException ex)
        {
            AgentLog.Error("Failed saving the pending state.", ex);
        }
    }

    private int CurrentActivityPercent => _rollingWindowObservedSeconds <= 0
        ? 0
        : (int)Math.Round(_rollingWindowActiveSeconds * 100d / _rollingWindowObservedSeconds);

    internal static bool IsNewerVersion(string? candidate, string current)
    {
        return Version.TryParse(candidate, out var candidateVersion)
               && Version.TryParse(current, out var currentVersion)
               && Normalize(candidateVersion) > Normalize(currentVersion);

        // "1.0" and "1.0.0.0" name the same version as "1.0.0".
        static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    private AgentSnapshot BuildSnapshot()
    {
        var now = DateTime.Now;
        var sessions = _serverSessions
            .Where(s => s.ClientSessionId is null || s.ClientSessionId != _currentClientSessionId)
            // A session ended here is ended, whatever the server's earlier copy still says.
            .Where(s => !s.IsOpen || _localEndedSessions.All(local => local.ClientSessionId != s.ClientSessionId))
            .ToList();
        // Sessions ended here but not yet known to the server still count.
        sessions.AddRange(_localEndedSessions.Where(local => sessions.All(s => s.ClientSessionId != local.ClientSessionId)));
        var activityPercent = CurrentActivityPercent;
        var workdayMinutes = _settings?.StandardWorkdayMinutes ?? 480;
        var breaks = _breakStartedAtUtc is { } breakStartUtc
            ? _breaks.Append(new BreakPeriod(breakStartUtc.ToLocalTime(), now)).ToList()
            : _breaks;
        var pending = CountPending();
        var elapsed = _currentSession is null ? TimeSpan.Zero : now - _currentSession.StartTime;
        var selectedProjectId = _settings?.ProjectId;

        return new AgentSnapshot
        {
            ConnectionStatus = _isFlushing ? "Syncing" : _connectionStatus,
            StatusText = _statusText,
            CurrentActivityPercent = activityPercent,
            CurrentSessionDurationText = _currentSession is null ? "--:--:--" : $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}",
            CurrentSessionStartedAt = _currentSession?.StartTime,
            LastSyncUtc = _lastSyncUtc,
            LastScreenshotUtc = _lastScreenshotUtc ?? _recentScreenshots.Select(x => (DateTime?)x.CapturedAtUtc).Max(),
            PendingCounts = pending,
            PendingStatusText = pending.Total == 0 ? "Pending status: clear" : $"Pending status: {pending.Total} item(s) waiting to sync",
            ScreenshotsEnabled = _screenshotsEnabled,
            ScreenshotIntervalMinutes = _screenshotIntervalMinutes,
            RecentScreenshots = _recentScreenshots,
            IdleAlertText = _idleAlertText,
            PolicyAlertText = _policyAlertText,
            IsRunning = IsRunning,
            CanStop = IsRunning || _breakStartedAtUtc.HasValue,
            IsOnBreak = _breakStartedAtUtc.HasValue,
            RunningTaskId = _currentSessionTaskId,
            Projects = _projects,
            Tasks = _tasks.Where(t => t.ProjectId == selectedProjectId).ToList(),
            SelectedProjectId = selectedProjectId,
            SelectedTaskId = _settings?.TaskItemId,
            Sessions = sessions.Where(s => s.StartTime.Date == now.Date).ToList(),
            DailySummary = DashboardSnapshotBuilder.BuildDailySummary(sessions, _currentSession, activityPercent, now, workdayMinutes),
            Timeline = DashboardSnapshotBuilder.BuildTimeline(
                sessions, _currentSession, activityPercent, _timelinePeriod, _timelineAnchor, now, GetBucketActivitySamplesSnapshot(), breaks),
            Capabilities = new AgentCapabilities(_desktop.SupportsScreenshots, _desktop.SupportsIdleTracking, _desktop.SupportsForegroundTracking),
            ThemePreference = _settings?.ThemePreference ?? AgentAppInfo.DefaultThemePreference,
            IsUpdateAvailable = IsNewerVersion(_latestVersion, AgentAppInfo.Version),
            IsUpdateBlocked = IsNewerVersion(_minSupportedVersion, AgentAppInfo.Version),
            LatestVersion = _latestVersion,
            MinSupportedVersion = _minSupportedVersion,
            UpdateMessage = _updateMessage,
            UpdateDownloadUrl = _updateDownloadUrl,
            RecoveryBannerText = _recoveryBannerText,
            SyncBannerText = pending.Total > 0 && _connectionStatus == "Disconnected"
                ? $"Offline: {pending.Total} item(s) are saved and will sync when the server is reachable."
                : null,
            TaskActionMessage = _taskActionMessage
        };
    }
}
