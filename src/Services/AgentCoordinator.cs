using System.Collections.Generic;
using System.Linq;
using Agent.Abstractions;
using Agent.Models;

namespace Agent.Services;

public sealed partial class AgentCoordinator : IDisposable
{
    private void AddOrMergePendingAppUsageSession(PendingAppUsageSessionState session)
    {
        // The most recently ended matching session is extended. A null icon hash or title equals
        // an empty one, and the title is compared case-sensitively while the other fields ignore
        // case.
        var existing = _pendingAppUsageSessions
            .OrderByDescending(x => x.EndUtc)
            .FirstOrDefault(x =>
                string.Equals(x.ProcessName, session.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.AppName, session.AppName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.IconHash ?? string.Empty, session.IconHash ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.WindowTitle ?? string.Empty, session.WindowTitle ?? string.Empty, StringComparison.Ordinal) &&
                session.StartUtc <= x.EndUtc.Add(AppUsageMergeGapTolerance));

        if (existing is null)
        {
            _pendingAppUsageSessions.Add(session);
            return;
        }

        if (session.StartUtc < existing.StartUtc)
        {
            existing.StartUtc = session.StartUtc;
        }

        if (session.EndUtc > existing.EndUtc)
        {
            existing.EndUtc = session.EndUtc;
        }
    }

    private void ResetRollingActivityWindow()
    {
        _rollingActivitySamples.Clear();
        _rollingWindowObservedSeconds = 0;
        _rollingWindowActiveSeconds = 0;
    }

    private void ResetIdleLifecycle()
    {
        _idleStartedAtUtc = null;
        _idleWarnedAtUtc = null;
        _autoStoppedAtUtc = null;
        _lastActivityAtUtc = null;
        _lastHeartbeatAtUtc = null;
        _lastActivitySnapshotAttemptUtc = null;
        _lastActivitySnapshotSentUtc = null;
        _idleAlertText = null;
        _idleAlertExpiresAtUtc = null;
    }

    private void ResetPolicyViolationState(bool clearRules)
    {
        _policyAlertText = null;
        _policyAlertExpiresAtUtc = null;
        _currentSuspiciousToolMatch = null;
        // Forgetting the send times lets the next match be reported immediately.
        _policyViolationLastSentUtcBySignature.Clear();

        if (clearRules)
        {
            // ToList builds new lists, so later rule updates don't modify the default pattern
            // sets.
            _suspiciousProcessPatterns = SuspiciousToolDetector.DefaultProcessPatterns.ToList();
            _suspiciousWindowKeywords = SuspiciousToolDetector.DefaultWindowKeywords.ToList();
        }
    }

    private void UpdateSuspiciousToolState(SuspiciousToolMatch? match, DateTime nowUtc)
    {
        var previousPolicyAlertText = _policyAlertText;
        _currentSuspiciousToolMatch = match;

        // While a match persists, each call pushes the expiry forward. Once it clears, the alert
        // stays until that expiry passes.
        if (match is not null)
        {
            _policyAlertText = PolicyViolationWarningText;
            _policyAlertExpiresAtUtc = nowUtc.Add(PolicyAlertDisplayDuration);
        }
        else if (_policyAlertExpiresAtUtc.HasValue && _policyAlertExpiresAtUtc.Value <= nowUtc)
        {
            _policyAlertText = null;
            _policyAlertExpiresAtUtc = null;
        }

        // StateChanged is raised only when the alert text changes, not when only the expiry moves.
        if (!string.Equals(previousPolicyAlertText, _policyAlertText, StringComparison.Ordinal))
        {
            OnStateChanged();
        }
    }

    private async Task TrySendSuspiciousToolPolicySignalAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        if (_apiClient is null || _currentSuspiciousToolMatch is null)
        {
            return;
        }

        var signature = _currentSuspiciousToolMatch.SignatureKey;
        _policyViolationLastSentUtcBySignature.TryGetValue(signature, out var existingUtc);
        // TryGetValue yields default for an unseen signature, which is treated as never sent.
        DateTime? lastSentUtc = existingUtc == default ? null : existingUtc;

        if (!SuspiciousToolDetector.ShouldEmit(lastSentUtc, nowUtc, PolicyViolationSignalCooldown))
        {
            return;
        }

        try
        {
            // The violation is reported through the idle update call with isIdle false, and the
            // match label goes in the window title field.
            await _apiClient.SendIdleUpdateAsync(
                isIdle: false,
                occurredAtUtc: nowUtc,
                clientSessionId: _currentClientSessionId,
                timeEntryId: _timeEntryId,
                eventType: PolicyViolationEventType,
                idleMinutesBeforeReset: null,
                suspiciousProcessName: _currentSuspiciousToolMatch.ProcessName,
                suspiciousWindowTitle: _currentSuspiciousToolMatch.MatchLabel,
                cancellationToken: cancellationToken);

            // The timestamp is recorded only after a successful send, so a failed send is retried
            // on the next call without waiting for the cooldown.
            _policyViolationLastSentUtcBySignature[signature] = nowUtc;
        }
        catch (Exception ex)
        {
            AgentLog.Error("Failed sending suspicious-tool policy signal.", ex);
        }
    }

    private async Task TryAutoResumeAsync(CancellationToken cancellationToken)
    {
        if (!_isAutoResumeArmed || _settings is null)
        {
            return;
        }

        var desiredProjectId = _autoResumeProjectId;
        var desiredTaskId = _autoResumeTaskId;
        if (desiredProjectId is null)
        {
            CancelAutoResumeWithBanner("The previous project selection is no longer available. Could not auto-resume. Choose project/task and start manually.", null, 5);
            return;
        }

        // Re-sync project/task lists so a selection that is no longer available fails the resume.
        await LoadProjectsAndTasksAsync(showErrors: false);

        // If the reload changed the stored selection, the remembered project or task is treated as
        // gone. A null task matches only a null selection.
        if (_settings.ProjectId != desiredProjectId || _settings.TaskItemId != desiredTaskId)
        {
            CancelAutoResumeWithBanner("The previous project or task selection is no longer available. Could not auto-resume. Choose project/task and start manually.", null, 5);
            return;
        }

        try
        {
            await StartTimerAsync(desiredProjectId, desiredTaskId);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Auto-resume start failed.", ex);
            CancelAutoResumeWithBanner(AutoResumeFailureStatusText, null, 10);
            return;
        }

        ClearRecoveryBanner();
        _statusText = "Tracking resumed automatically as a new session.";
        _idleAlertText = "Activity returned and tracking resumed automatically as a new session.";
        _idleAlertExpiresAtUtc = DateTime.UtcNow.AddMinutes(2);
        // The new session state is persisted before listeners are notified.
        SavePendingState();
        OnStateChanged();
    }

    private string? ResolveIdleEvent(bool isActiveNow, DateTime nowUtc)
    {
        var warnMinutes = Math.Max(1, _settings?.IdleWarnMinutes ?? 3);
        // Auto-stop is always at least one minute after the warning. For example, warn 3 and a
        // configured auto-stop of 2 give 4.
        var autoStopMinutes = Math.Max(warnMinutes + 1, _settings?.AutoStopIdleMinutes ?? DefaultAutoStopIdleMinutes);

        if (isActiveNow)
        {
            // idle_cleared is emitted only when an idle period had actually begun.
            var shouldSignalClear = _idleStartedAtUtc.HasValue;
            _idleStartedAtUtc = null;
            _idleWarnedAtUtc = null;
            _autoStoppedAtUtc = null;
            _idleAlertText = null;
            _idleAlertExpiresAtUtc = null;
            return shouldSignalClear ? "idle_cleared" : null;
        }

        // The first inactive evaluation only marks the idle start, so idle time is measured from
        // that evaluation rather than from the last activity.
        if (_idleStartedAtUtc is null)
        {
            _idleStartedAtUtc = nowUtc;
            _idleAlertText = "No keyboard/mouse activity detected.";
            _idleAlertExpiresAtUtc = nowUtc.AddSeconds(30);
            return null;
        }

        var idleElapsed = nowUtc - _idleStartedAtUtc.Value;

        // At most one event is returned per call. If the first check already exceeds both limits,
        // only the warning is returned and auto-stop follows on the next call.
        if (_idleWarnedAtUtc is null && idleElapsed >= TimeSpan.FromMinutes(warnMinutes))
        {
            _idleWarnedAtUtc = nowUtc;
            _idleAlertText = $"You are inactive for {warnMinutes} minute(s). Tracking will auto-stop at {autoStopMinutes} minutes.";
            _idleAlertExpiresAtUtc = nowUtc.AddMinutes(2);
            return "idle_warning";
        }

        if (_autoStoppedAtUtc is null && idleElapsed >= TimeSpan.FromMinutes(autoStopMinutes))
        {
            _autoStoppedAtUtc = nowUtc;
            _idleAlertText = $"Tracking auto-stopped after {autoStopMinutes} minute(s) of inactivity.";
            _idleAlertExpiresAtUtc = nowUtc.AddMinutes(5);
            return "auto_stop";
        }

        return null;
    }

    internal static bool ShouldTriggerAutoResume(
        DateTime? activeSinceUtc,
        DateTime nowUtc,
        TimeSpan threshold)
    {
        return activeSinceUtc.HasValue && (nowUtc - activeSinceUtc.Value) >= threshold;
    }

    internal static bool ShouldSplitLiveSessionAfterClockGap(
        DateTime? lastClockTickUtc,
        DateTime nowUtc,
        TimeSpan threshold)
    {
        return lastClockTickUtc.HasValue && (nowUtc - lastClockTickUtc.Value) >= threshold;
    }

    internal static DateTime ResolveLiveSessionSleepBoundaryUtc(
        DateTime? lastClockTickUtc,
        DateTime? lastHeartbeatAtUtc,
        DateTime? lastActivityAtUtc,
        DateTime? lastAcceptedCaptureUtc,
        DateTime? startedAtUtc,
        DateTime nowUtc)
    {
        var previousTickUtc = lastClockTickUtc ?? startedAtUtc ?? nowUtc;
        var latestKnownTimestampUtc = new[] { lastHeartbeatAtUtc, lastActivityAtUtc, lastAcceptedCaptureUtc, startedAtUtc }
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .DefaultIfEmpty(previousTickUtc)
            .Max();
        var accountedEnd = lastClockTickUtc ?? latestKnownTimestampUtc;

        // This can only happen when a clock tick exists. The boundary never goes past the last
        // accounted tick, e.g. tick 10:00 and heartbeat 10:02 give 10:00.
        if (latestKnownTimestampUtc > accountedEnd)
        {
            return accountedEnd;
        }

        // A signal stamped in the future is clamped to now.
        if (latestKnownTimestampUtc > nowUtc)
        {
            return nowUtc;
        }

        return latestKnownTimestampUtc;
    }

    internal static int ResolveActivityTickSeconds(
        DateTime nowUtc,
        DateTime? previousTickUtc,
        DateTime? sessionStartedAtUtc,
        TimeSpan nominalInterval,
        TimeSpan sleepGapThreshold)
    {
        return ResolveActivityTick(nowUtc, previousTickUtc, sessionStartedAtUtc, nominalInterval, sleepGapThreshold).TickSeconds;
    }

    internal static (int TickSeconds, DateTime AccountedEndUtc) ResolveActivityTick(
        DateTime nowUtc,
        DateTime? previousTickUtc,
        DateTime? sessionStartedAtUtc,
        TimeSpan nominalInterval,
        TimeSpan sleepGapThreshold)
    {
        var nominalSeconds = Math.Max(1, (int)nominalInterval.TotalSeconds);
        if (previousTickUtc is null)
        {
            return (nominalSeconds, nowUtc);
        }

        var effectivePreviousTickUtc = previousTickUtc.Value;
        // Time before the session started is never counted, even when the previous tick belongs to
        // an earlier session.
        if (sessionStartedAtUtc is not null && effectivePreviousTickUtc < sessionStartedAtUtc.Value)
        {
            effectivePreviousTickUtc = sessionStartedAtUtc.Value;
        }

        var elapsedSeconds = (nowUtc - effectivePreviousTickUtc).TotalSeconds;
        // Sub-second gaps and gaps at or beyond the sleep threshold are both counted as one
        // nominal interval, so a long sleep is never credited as active time.
        if (elapsedSeconds < 1 || elapsedSeconds >= sleepGapThreshold.TotalSeconds)
        {
            return (nominalSeconds, nowUtc);
        }

        var tickSeconds = (int)Math.Floor(elapsedSeconds);
        // The fractional remainder is carried into the next tick because the accounted end is
        // previous + whole seconds, not now. For example, previous 10:00:00.0 and now 10:00:05.7
        // give 5 seconds and an end of 10:00:05.0, so the next tick starts counting the 0.7 s from
        // there.
        return (tickSeconds, effectivePreviousTickUtc.AddSeconds(tickSeconds));
    }

    private void RecordBucketActivitySample(DateTime nowLocal, bool isActive, int sampleSeconds)
    {
        var normalizedSampleSeconds = Math.Max(1, sampleSeconds);
        var bucketStart = DashboardSnapshotBuilder.FloorToBucket(nowLocal);
        // Buckets are kept for seven days before today's local midnight.
        var oldestKept = nowLocal.Date.AddDays(-7);

        bool persistNeeded;
        lock (_bucketActivitySamplesLock)
        {
            // For a new bucket, current is left at its default and the sums start from there.
            _bucketActivitySamples.TryGetValue(bucketStart, out var current);
            _bucketActivitySamples[bucketStart] = new BucketActivitySample(
                current.ActiveSeconds + (isActive ? normalizedSampleSeconds : 0),
                current.TotalSeconds + normalizedSampleSeconds);

            foreach (var key in _bucketActivitySamples.Keys.Where(k => k < oldestKept).ToList())
            {
                _bucketActivitySamples.Remove(key);
            }

            // Persist on a bucket transition rather than on every tick.
            persistNeeded = _lastRecordedBucketStart.HasValue && _lastRecordedBucketStart.Value != bucketStart;
            _lastRecordedBucketStart = bucketStart;
        }

        // The save runs outside the lock.
        if (persistNeeded)
        {
            SavePendingState();
        }
    }

    private void RestoreBucketActivitySamples(IEnumerable<BucketActivitySampleState>? saved)
    {
        if (saved is null)
        {
            return;
        }

        var oldestKept = DateTime.Now.Date.AddDays(-7);
        lock (_bucketActivitySamplesLock)
        {
            foreach (var entry in saved)
            {
                // Expired or empty buckets are dropped, and the active seconds are clamped to
                // 0..TotalSeconds. Restored entries overwrite any in-memory bucket with the same
                // start.
                if (entry.BucketStart < oldestKept || entry.TotalSeconds <= 0)
                {
                    continue;
                }

                _bucketActivitySamples[entry.BucketStart] = new BucketActivitySample(
                    Math.Clamp(entry.ActiveSeconds, 0, entry.TotalSeconds),
                    entry.TotalSeconds);
            }
        }
    }

    private IReadOnlyDictionary<DateTime, BucketActivitySample> GetBucketActivitySamplesSnapshot()
    {
        lock (_bucketActivitySamplesLock)
        {
            // A copy is returned so callers can enumerate it without holding the lock.
            return new Dictionary<DateTime, BucketActivitySample>(_bucketActivitySamples);
        }
    }

    private void ClearBucketActivitySamples()
    {
        lock (_bucketActivitySamplesLock)
        {
            _bucketActivitySamples.Clear();
            _lastRecordedBucketStart = null;
        }
    }

    private void TrackRollingActivitySample(bool isActive, int sampleSeconds)
    {
        var normalizedSampleSeconds = Math.Max(1, sampleSeconds);
        var weightedActiveSeconds = isActive ? normalizedSampleSeconds : 0;

        // Inactive samples enqueue 0, so they still occupy the window and lower the active share.
        _rollingActivitySamples.Enqueue((normalizedSampleSeconds, weightedActiveSeconds));
        _rollingWindowObservedSeconds += normalizedSampleSeconds;
        _rollingWindowActiveSeconds += weightedActiveSeconds;

        while (_rollingWindowObservedSeconds > RollingActivityWindowSeconds && _rollingActivitySamples.Count > 0)
        {
            var removed = _rollingActivitySamples.Dequeue();
            // The window is trimmed from the oldest sample forward until the observed total is
            // back within RollingActivityWindowSeconds, and both running totals are floored at
            // zero.
            _rollingWindowObservedSeconds = Math.Max(0, _rollingWindowObservedSeconds - removed.ObservedSeconds);
            _rollingWindowActiveSeconds = Math.Max(0, _rollingWindowActiveSeconds - removed.ActiveSeconds);
        }
    }

    private static bool HasValidCredentials(AgentSettings settings)
    {
        // Any other AuthMode, including null, falls through to the API key check.
        if (string.Equals(settings.AuthMode, "password", StringComparison.OrdinalIgnoreCase))
        {
            return !string.IsNullOrWhiteSpace(settings.AgentEmail) &&
                   !string.IsNullOrWhiteSpace(settings.AgentPassword) &&
                   settings.OrganizationId != Guid.Empty &&
                   settings.EmployeeId != Guid.Empty;
        }

        return !string.IsNullOrWhiteSpace(settings.ApiKey)
               && settings.OrganizationId != Guid.Empty
               && settings.EmployeeId != Guid.Empty;
    }

    private void RestoreCurrentWorkSelection()
    {
        if (_settings is null)
        {
            return;
        }

        // A task id is passed only while a session is running.
        var runningTaskId = _currentSession is null ? null : _currentSessionTaskId;
        if (ApplyCurrentWorkSelection(_settings, _tasks, runningTaskId))
        {
            _settingsStore.Save(_settings);
            OnStateChanged();
        }
    }

    // Selects the running task when known, otherwise the first in-progress task, together with its project.
    // Returns false when there is nothing to change, meaning the caller should keep its current selection.
    internal static bool ApplyCurrentWorkSelection(AgentSettings settings, IReadOnlyList<TaskInfo> tasks, Guid? runningTaskId)
    {
        var preferred = runningTaskId.HasValue
            ? tasks.FirstOrDefault(t => t.Id == runningTaskId.Value)
            : null;
        preferred ??= tasks.FirstOrDefault(t => string.Equals(t.Status, "InProgress", StringComparison.OrdinalIgnoreCase));

        if (preferred is null || (settings.ProjectId == preferred.ProjectId && settings.TaskItemId == preferred.Id))
        {
            return false;
        }

        settings.ProjectId = preferred.ProjectId;
        settings.TaskItemId = preferred.Id;
        return true;
    }

    internal static bool EnsureValidProjectAndTaskSelection(
        AgentSettings settings,
        IReadOnlyList<ProjectInfo> projects,
        IReadOnlyList<TaskInfo> tasks)
    {
        var selectionChanged = false;

        // An empty project list leaves the project selection untouched.
        if (projects.Count > 0 && (!settings.ProjectId.HasValue || projects.All(p => p.Id != settings.ProjectId.Value)))
        {
            settings.ProjectId = projects[0].Id;
            selectionChanged = true;
        }

        if (!settings.TaskItemId.HasValue)
        {
            return selectionChanged;
        }

        var selectedTask = tasks.FirstOrDefault(t => t.Id == settings.TaskItemId.Value);
        // A missing task, or one belonging to another project, is cleared rather than replaced.
        if (selectedTask is null || (settings.ProjectId.HasValue && selectedTask.ProjectId != settings.ProjectId.Value))
        {
            settings.TaskItemId = null;
            selectionChanged = true;
        }

        return selectionChanged;
    }

    internal static bool ShouldRecoverActiveSession(
        ActiveSessionState state,
        IReadOnlyList<PendingSessionLifecycleOperation> pendingOperations,
        DateTime nowUtc,
        int maxStaleMinutes)
    {
        // The staleness limit is clamped to 5..240 minutes.
        var normalizedMaxStaleMinutes = Math.Clamp(maxStaleMinutes, 5, 240);
        // A queued end_session for this session always prevents recovery.
        if (state.ClientSessionId != Guid.Empty && pendingOperations.Any(x =>
                x.ClientSessionId == state.ClientSessionId &&
                string.Equals(x.OperationType, "end_session", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var lastSignalUtc = new[]
        {
            state.LastHeartbeatAtUtc,
            state.LastActivityAtUtc,
            state.LastAcceptedCaptureUtc,
            state.AutoStoppedAtUtc,
            state.StartedAtUtc == default ? null : (DateTime?)state.StartedAtUtc
        }
        .Where(x => x.HasValue)
        .Select(x => x!.Value)
        .DefaultIfEmpty(DateTime.MinValue)
        .Max();

        // A state with no signals at all skips the staleness check.
        if (lastSignalUtc != DateTime.MinValue &&
            nowUtc - lastSignalUtc > TimeSpan.FromMinutes(normalizedMaxStaleMinutes))
        {
            return false;
        }

        // Any sign that the server knows the session is enough to recover it.
        if (state.ServerTimeEntryId.HasValue || state.TimeEntryId.HasValue || state.StartSynced)
        {
            return true;
        }

        // Also recover when a start_session operation for this session is still queued.
        return state.ClientSessionId != Guid.Empty && pendingOperations.Any(x =>
            x.ClientSessionId == state.ClientSessionId &&
            string.Equals(x.OperationType, "start_session", StringComparison.OrdinalIgnoreCase));
    }

    internal static DateTime BuildRecoveredSessionStartTime(DateTime nowLocal, ActiveSessionState state)
    {
        var normalizedNowLocal = nowLocal.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(nowLocal, DateTimeKind.Local) : nowLocal;

        // With carryover pending, the recovered session starts now.
        if (state.CarryoverSeconds > 0)
        {
            return normalizedNowLocal;
        }

        var excludedSeconds = Math.Max(0, state.ExcludedSeconds);
        // Stored elapsed time runs back from now. For example, 3000 total plus 600 excluded
        // seconds starts 60 minutes ago.
        var storedElapsedSeconds = Math.Max(0, state.TotalSeconds + excludedSeconds);
        if (storedElapsedSeconds > 0)
        {
            return normalizedNowLocal.AddSeconds(-storedElapsedSeconds);
        }

        if (state.StartTime == default)
        {
            return normalizedNowLocal;
        }

        var persistedStartLocal = state.StartTime.Kind switch
        {
            DateTimeKind.Unspecified => DateTime.SpecifyKind(state.StartTime, DateTimeKind.Local),
            DateTimeKind.Utc => state.StartTime.ToLocalTime(),
            _ => state.StartTime
        };

        // A persisted start more than 5 minutes old is replaced by now. A start in the future
        // gives a negative difference and is kept.
        return normalizedNowLocal - persistedStartLocal > TimeSpan.FromMinutes(5)
            ? normalizedNowLocal
            : persistedStartLocal;
    }

    internal static DateTime? GetRecoverySignalUtc(ActiveSessionState state)
    {
        var signalUtc = new[]
            {
                state.LastHeartbeatAtUtc,
                state.LastActivityAtUtc,
                state.LastAcceptedCaptureUtc,
                state.AutoStoppedAtUtc,
                state.StartedAtUtc == default ? null : (DateTime?)state.StartedAtUtc
            }
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .DefaultIfEmpty(DateTime.MinValue)
            .Max();

        return signalUtc == DateTime.MinValue ? null : signalUtc;
    }

    internal static TimeSession BuildRecoveredEndedSession(
        ActiveSessionState state,
        Guid clientSessionId,
        DateTime recoveryBoundaryUtc)
    {
        var endLocal = recoveryBoundaryUtc.Kind == DateTimeKind.Utc
            ? recoveryBoundaryUtc.ToLocalTime()
            : recoveryBoundaryUtc;
        var totalSeconds = Math.Max(0, state.TotalSeconds);
        // The stored total is counted back from the recovery boundary, not from the persisted
        // start.
        var startLocal = totalSeconds > 0
            ? endLocal.AddSeconds(-totalSeconds)
            : BuildRecoveredSessionStartTime(endLocal, state);

        // The Id is Guid.Empty when neither a server nor a local entry id is stored.
        return new TimeSession
        {
            Id = state.ServerTimeEntryId ?? state.TimeEntryId ?? Guid.Empty,
            ClientSessionId = clientSessionId == Guid.Empty ? null : clientSessionId,
            StartTime = startLocal,
            EndTime = endLocal,
            TotalMinutes = Math.Max(1, (int)TimeSpan.FromSeconds(totalSeconds).TotalMinutes),
            ActivityPercent = CalculateActivityPercent(state.ActiveSeconds, state.TotalSeconds),
            IsOpen = false
        };
    }

    internal static bool ShouldSplitRecoveredSession(ActiveSessionState state, DateTime nowUtc, TimeSpan minimumGap)
    {
        var lastSignalUtc = GetRecoverySignalUtc(state);
        // The gap must strictly exceed minimumGap, while the live clock-gap check also splits at
        // exactly the threshold.
        return lastSignalUtc.HasValue && nowUtc - lastSignalUtc.Value > minimumGap;
    }

    private static int CalculateActivityPercent(int activeSeconds, int totalSeconds)
    {
        // A zero or negative total yields 0. Otherwise the value is rounded, e.g. 1800 of 2400
        // seconds gives 75.
        return totalSeconds <= 0
            ? 0
            : (int)Math.Round(activeSeconds * 100d / totalSeconds);
    }

    private void MarkSyncSuccess()
    {
        _lastSyncUtc = DateTime.UtcNow;
    }

    private void OnStateChanged()
    {
        // Failures in BuildSnapshot or in a handler are logged and not rethrown to the caller.
        try
        {
            StateChanged?.Invoke(BuildSnapshot());
        }
        catch (Exception ex)
        {
            AgentLog.Error("StateChanged notification failed.", ex);
        }
    }
}
