/*
 * Keeps an Avalonia window in step with an AgentCoordinator: commands and public methods pass user
 * actions (timer, breaks, projects, tasks, timeline navigation, settings, theme) to the
 * coordinator, and its StateChanged event returns an AgentSnapshot that ApplySnapshot copies into
 * observable properties and collections on the UI thread. Project and task selection is settled on
 * each snapshot from three sources: what the user picked, the name of an item just created, and
 * the snapshot's own selection. _isApplyingSnapshot tells these apart from user picks. Computed
 * properties have no backing field, so the partial On...Changed hooks and ApplySnapshot raise
 * their notifications by hand. A remembered timeline selection lets the bucket drawer reopen after
 * each refresh.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Agent.Models;
using Agent.Services;
using Agent.Utils;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Agent.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Every action goes to this coordinator. Its StateChanged event, subscribed in the
    /// constructor, is the path by which snapshots reach ApplySnapshot.
    /// </summary>
    private readonly AgentCoordinator _coordinator;
    /// <summary>
    /// Set while code changes SelectedThemePreference so OnSelectedThemePreferenceChanged neither
    /// applies nor persists that value. Each setter resets it in a finally block, so an exception
    /// cannot leave it stuck on.
    /// </summary>
    private bool _suppressThemePreferenceChange;
    /// <summary>
    /// Day and optional bucket the user opened in the timeline drawer. ApplySnapshot uses it to
    /// reopen the same drawer after the timeline lists are replaced; null means nothing to restore,
    /// and the drawer is reset.
    /// </summary>
    private TimelineSelectionMemory? _timelineSelectionMemory;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _canStop;

    [ObservableProperty]
    private ProjectInfo? _selectedProject;

    [ObservableProperty]
    private TaskInfo? _selectedTask;

    [ObservableProperty]
    private bool _isAddPanelOpen;

    /// <summary>
    /// Id of the task whose title is loaded in SelectedTaskTitle. The rename box is reloaded only
    /// when the selected task id differs from this, so a snapshot that reselects the same task
    /// keeps unsaved typing.
    /// </summary>
    private Guid? _renameBoxTaskId;
    /// <summary>
    /// Coordinator message from the last snapshot that changed it. ApplySnapshot compares against
    /// this rather than against TaskActionMessage, so a hint from ShowTaskHint is not overwritten
    /// by a repeated, unchanged coordinator message.
    /// </summary>
    private string? _lastCoordinatorTaskActionMessage;

    /// <summary>User picked these lists by hand; respect that until it happens again.</summary>
    private Guid? _userSelectedTaskId;
    /// <summary>
    /// Project the user picked, preferred over snapshot.SelectedProjectId until that project is no
    /// longer in Projects or it is hidden through HideProject.
    /// </summary>
    private Guid? _userSelectedProjectId;
    /// <summary>
    /// Trimmed name of a project just requested. ApplySnapshot selects the first project whose name
    /// matches case-insensitively and then clears it; until a match appears it stays set across
    /// snapshots.
    /// </summary>
    private string? _pendingSelectProjectName;
    /// <summary>
    /// True only while ApplySnapshot syncs and selects projects and tasks, so the selection hooks
    /// do not record those assignments as user picks or post them back to the coordinator.
    /// </summary>
    private bool _isApplyingSnapshot;
    /// <summary>
    /// Trimmed title of a task just requested, matched case-sensitively in ApplyTaskSelection and
    /// cleared once found.
    /// </summary>
    private string? _pendingSelectTaskTitle;

    [ObservableProperty]
    private bool _isSignedIn;

    /// <summary>
    /// ConnectionSummaryText and IsDisconnectedConnectionStatus search this text for "disconnected"
    /// and "syncing", so the initial value reads as disconnected until the first snapshot.
    /// </summary>
    [ObservableProperty]
    private string _connectionStatus = "Disconnected";

    [ObservableProperty]
    private string _statusText = "Idle";

    [ObservableProperty]
    private string _activePercentText = "Active: 0%";

    [ObservableProperty]
    private string _currentSessionTimerText = "--:--:--";

    [ObservableProperty]
    private string _lastSyncText = "Last sync: --";

    [ObservableProperty]
    private string _lastSyncRelativeText = "Last sync --";

    [ObservableProperty]
    private string _lastScreenshotText = "Last screenshot: --";

    [ObservableProperty]
    private string _pendingText = "Pending sync: 0";

    [ObservableProperty]
    private string _pendingTotalText = "Pending 0";

    [ObservableProperty]
    private bool _hasPendingSync;

    [ObservableProperty]
    private string _pendingStatusText = "Pending status: clear";

    [ObservableProperty]
    private string _diagnosticsCountsText = "Queue: 0 total";

    [ObservableProperty]
    private string _diagnosticsCapabilitiesText = "Screenshots: -- | Idle: -- | Foreground: --";

    [ObservableProperty]
    private string _intervalText = "Interval: --";

    [ObservableProperty]
    private string _screenshotCadenceText = "Screenshot every --";

    [ObservableProperty]
    private bool _screenshotsEnabled = true;

    [ObservableProperty]
    private string _idleAlertText = string.Empty;

    [ObservableProperty]
    private string _policyAlertText = string.Empty;

    [ObservableProperty]
    private string _newTaskTitle = string.Empty;

    [ObservableProperty]
    private string _newProjectName = string.Empty;

    [ObservableProperty]
    private bool _isAddingProject = true;

    [ObservableProperty]
    private string _addPanelName = string.Empty;

    [ObservableProperty]
    private string _taskValidationMessage = string.Empty;

    [ObservableProperty]
    private string _selectedTaskTitle = string.Empty;

    [ObservableProperty]
    private string _taskActionMessage = string.Empty;

    [ObservableProperty]
    private string _dailyNarrative = "You worked 0 hr 0 min today, 0% active.";

    [ObservableProperty]
    private string _hoursTodayText = "0h 0m";

    [ObservableProperty]
    private string _workdayPercentText = "0% of 8h 0m";

    [ObservableProperty]
    private string _dailySummarySubtitle = string.Empty;

    [ObservableProperty]
    private string _recoveryBannerText = string.Empty;

    [ObservableProperty]
    private string _signedInEmail = string.Empty;

    [ObservableProperty]
    private string _accountButtonText = "Sign in";

    [ObservableProperty]
    private string _syncBannerText = string.Empty;

    /// <summary>
    /// Read by ActivitySweepAngle; OnActivePercentChanged raises that angle when this changes.
    /// </summary>
    [ObservableProperty]
    private int _activePercent;

    /// <summary>
    /// Starts at 100 so the activity gauge shows fully idle before the first snapshot.
    /// </summary>
    [ObservableProperty]
    private int _inactivePercent = 100;

    /// <summary>
    /// Each snapshot overwrites this with Timeline.Period. A period chosen with SetDay, SetWeek or
    /// SetMonth therefore lasts only as long as the coordinator reports it back.
    /// </summary>
    [ObservableProperty]
    private TimelinePeriod _selectedTimelinePeriod;

    /// <summary>
    /// Date that PreviousPeriod and NextPeriod step from. ApplySnapshot replaces it with the
    /// snapshot's AnchorDate.
    /// </summary>
    [ObservableProperty]
    private DateTime _timelineAnchor = DateTime.Now;

    [ObservableProperty]
    private string _timelineSectionTitle = "Daily evidence timeline";

    /// <summary>
    /// Invariant culture keeps the day and month names in English whatever the system locale.
    /// </summary>
    [ObservableProperty]
    private string _timelinePeriodLabel = DateTime.Now.ToString("ddd, MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

    [ObservableProperty]
    private string _selectedPeriodTotalText = "Day tracked: 0h 00m";

    [ObservableProperty]
    private bool _canNavigateNext;

    [ObservableProperty]
    private string _timelineEmptyText = "No tracked or active evidence was recorded for this day.";

    [ObservableProperty]
    private bool _hasTimelineGroups;

    [ObservableProperty]
    private bool _hasNoTimelineGroups = true;

    [ObservableProperty]
    private bool _isDetailedTimelineVisible = true;

    [ObservableProperty]
    private bool _isMonthlyTimelineVisible;

    [ObservableProperty]
    private string _selectedTimelineDayHeading = "Select a bucket";

    [ObservableProperty]
    private string _selectedTimelineDaySummary = "Choose a 10-minute bucket to inspect its tracked time and activity.";

    [ObservableProperty]
    private string _selectedTimelineBucketRangeText = "--";

    [ObservableProperty]
    private string _selectedTimelineBucketStatusText = "No bucket selected";

    [ObservableProperty]
    private string _selectedTimelineBucketTrackedText = string.Empty;

    [ObservableProperty]
    private string _selectedTimelineBucketEvidenceText = string.Empty;

    [ObservableProperty]
    private bool _selectedTimelineBucketIsCurrent;

    [ObservableProperty]
    private bool _isTimelineDrawerOpen;

    [ObservableProperty]
    private string _selectedTimelineDrawerTitle = "Bucket details";

    [ObservableProperty]
    private string _selectedTimelineDrawerEyebrow = "Selected evidence";

    [ObservableProperty]
    private string _selectedTimelineBucketListHeading = "Buckets in this day";

    [ObservableProperty]
    private string _screenshotCapabilityText = "Screenshots: --";

    [ObservableProperty]
    private string _idleCapabilityText = "Idle Tracking: --";

    [ObservableProperty]
    private string _foregroundCapabilityText = "Foreground Tracking: --";

    [ObservableProperty]
    private bool _isDiagnosticsExpanded;

    /// <summary>
    /// The constructor applies this initial value to the application theme before any snapshot
    /// arrives.
    /// </summary>
    [ObservableProperty]
    private string _selectedThemePreference = AgentAppInfo.DefaultThemePreference;

    [ObservableProperty]
    private bool _isUpdateBlocked;

    [ObservableProperty]
    private string _updateBannerText = string.Empty;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private string _updateAvailableText = string.Empty;

    [ObservableProperty]
    private string? _updateDownloadUrl;

    [ObservableProperty]
    private string? _latestVersion;

    [ObservableProperty]
    private bool _isOnBreak;

    [ObservableProperty]
    private Guid? _runningTaskId;

    [ObservableProperty]
    private string _greetingText = "Welcome back";

    [ObservableProperty]
    private string _todayDateText = string.Empty;

    [ObservableProperty]
    private string _workedTodayText = "0h 00m";

    [ObservableProperty]
    private string _remainingTodayText = "8h 00m";

    [ObservableProperty]
    private double _workdayProgress;

    [ObservableProperty]
    private string _workdayGoalText = "8h goal";

    [ObservableProperty]
    private string _sessionStartedAtText = "--";

    [ObservableProperty]
    private string _sessionStateText = "Not tracking";

    [ObservableProperty]
    private string _lastScreenshotValue = "--";

    [ObservableProperty]
    private string _lastSyncValue = "--";

    [ObservableProperty]
    private string _pendingUploadsValue = "0";

    [ObservableProperty]
    private string _syncHeadlineText = "Server synced";

    [ObservableProperty]
    private string _lastSyncSubtitleText = "--";

    [ObservableProperty]
    private string _screenshotCadenceShortText = "--";

    /// <summary>
    /// Rebuilt only when the snapshot's screenshot ids or their order change; otherwise the
    /// existing items just refresh their time text.
    /// </summary>
    public ObservableCollection<RecentScreenshotItem> RecentScreenshots { get; } = [];

    public ObservableCollection<ProjectInfo> Projects { get; } = [];

    public ObservableCollection<TaskInfo> Tasks { get; } = [];

    public ObservableCollection<TimeSession> Sessions { get; } = [];

    /// <summary>
    /// Filled in bucket-group display mode. MonthlyTimelineRows holds the rows for daily-summary
    /// mode; both are synced on every snapshot.
    /// </summary>
    public ObservableCollection<TimelineDayGroup> TimelineGroups { get; } = [];

    public ObservableCollection<MonthlyTimelineDayRow> MonthlyTimelineRows { get; } = [];

    /// <summary>
    /// Buckets of the day opened in the drawer, sorted by start time. The drawer counts as open
    /// only while this list has items.
    /// </summary>
    public ObservableCollection<TimelineBucketRow> SelectedTimelineDayBuckets { get; } = [];

    public string AppDisplayName { get; }

    public string AgentWindowTitle => AppDisplayName + " Agent";

    public string MiniWindowTitle => AppDisplayName + " Mini";

    public string AppVersionText => "v" + AgentAppInfo.Version + " | " + AgentAppInfo.EnvironmentName;

    public string EnvironmentBadgeText => AgentAppInfo.EnvironmentName;

    public bool IsEnvironmentBadgeVisible => !AgentAppInfo.IsProductionEnvironment;

    public MainWindowViewModel(AgentCoordinator coordinator, string appDisplayName)
    {
        _coordinator = coordinator;
        // A blank or whitespace name falls back to the fixed name; any other name is trimmed, so
        // the derived window titles carry no stray spaces.
        AppDisplayName = string.IsNullOrWhiteSpace(appDisplayName) ? "MELVENO" : appDisplayName.Trim();
        // Subscribed before any command runs, so state changes raised during InitializeAsync
        // already reach ApplySnapshot.
        _coordinator.StateChanged += OnStateChanged;
        // Sets the application's theme variant from the default preference at construction.
        ApplyThemePreference(SelectedThemePreference);
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        // Account fields are not part of the snapshot, so they are read again after
        // initialization, here and after settings changes and sign-out.
        await _coordinator.InitializeAsync();
        RefreshAccountState();
    }

    [RelayCommand]
    private async Task StartTimerAsync()
    {
        // Repeated starts while running, or starts while signed out, do nothing. IsRunning
        // reflects the last applied snapshot.
        if (IsRunning || !_coordinator.IsSignedIn)
        {
            return;
        }

        // Either id may be null when nothing is selected; the values are passed on as they are.
        await _coordinator.StartTimerAsync(SelectedProject?.Id, SelectedTask?.Id);
    }

    [RelayCommand]
    private async Task StopTimerAsync()
    {
        await _coordinator.StopTimerAsync();
    }

    [RelayCommand]
    private async Task ToggleTrackingAsync()
    {
        // IsTrackingActive also covers breaks, so toggling during a break stops the timer rather
        // than starting a new one.
        if (IsTrackingActive)
        {
            await _coordinator.StopTimerAsync();
            return;
        }
        await StartTimerAsync();
    }

    [RelayCommand]
    private async Task ToggleBreakAsync()
    {
        // A break resumes; a running timer starts a break; when neither holds nothing happens.
        // This matches CanToggleBreak.
        if (IsOnBreak)
        {
            await _coordinator.ResumeFromBreakAsync();
        }
        else if (IsRunning)
        {
            await _coordinator.StartBreakAsync();
        }
    }

    public void HideProject(Guid projectId)
    {
        // Hiding the project the user picked clears both user picks, so the next snapshot falls
        // back to the coordinator's selection instead of looking for a hidden id.
        if (_userSelectedProjectId == projectId)
        {
            _userSelectedProjectId = null;
            _userSelectedTaskId = null;
        }
        _coordinator.HideProject(projectId);
    }

    public Task AddProjectAsync(string name)
    {
        // Stored before the call so the snapshot that first lists the new project can select it.
        _pendingSelectProjectName = name.Trim();
        return _coordinator.AddProjectAsync(name.Trim());
    }

    public Task AddTaskToSelectedProjectAsync(string title)
    {
        // With no project selected nothing is added, and the returned completed task gives the
        // caller no sign of it.
        if (SelectedProject == null)
        {
            return Task.CompletedTask;
        }

        _pendingSelectTaskTitle = title.Trim();
        return _coordinator.AddTaskAsync(title.Trim(), SelectedProject.Id);
    }

    public Task<byte[]?> GetScreenshotImageAsync(Guid screenshotId)
    {
        return _coordinator.GetScreenshotImageAsync(screenshotId);
    }

    [RelayCommand]
    private async Task AddTaskAsync()
    {
        // Both a non-blank title and a selected project are required.
        if (string.IsNullOrWhiteSpace(NewTaskTitle) || SelectedProject is null)
        {
            return;
        }

        // Stored before the await because the snapshot listing the new task may be applied while
        // the call is still running; ApplyTaskSelection then consumes it.
        _pendingSelectTaskTitle = NewTaskTitle.Trim();
        await _coordinator.AddTaskAsync(_pendingSelectTaskTitle, SelectedProject.Id);

        // The input is cleared only after the coordinator call returns, so an exception leaves the
        // typed title in place.
        NewTaskTitle = string.Empty;
    }

    [RelayCommand]
    private async Task StartSelectedTaskAsync()
    {
        // Captured once so the same task is used even if a snapshot changes the selection during
        // the await.
        var task = SelectedTask;
        if (task is null)
        {
            return;
        }

        await _coordinator.StartTaskAsync(task.Id);
        // CanStartSelectedTask is computed from the task's status with no backing field, so it is
        // raised by hand after the start call.
        OnPropertyChanged(nameof(CanStartSelectedTask));
    }

    public (TaskInfo Task, string ProjectName)? FindOtherTaskInProgress(Guid taskId)
    {
        return _coordinator.FindOtherTaskInProgress(taskId);
    }

    /// <summary>
    /// Finishes the task the caller found through FindOtherTaskInProgress, then starts the selected
    /// one, in that order. Both are awaited one after the other.
    /// </summary>
    public async Task CompleteThenStartSelectedTaskAsync(Guid inProgressTaskId)
    {
        var task = SelectedTask;
        if (task is null)
        {
            return;
        }

        await _coordinator.MarkTaskDoneAsync(inProgressTaskId);
        await _coordinator.StartTaskAsync(task.Id);
        OnPropertyChanged(nameof(CanStartSelectedTask));
    }

    [RelayCommand]
    private async Task RenameSelectedTaskAsync()
    {
        var task = SelectedTask;
        if (task is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedTaskTitle))
        {
            ShowTaskHint("Type a new task name first.");
            return;
        }

        // Ordinal comparison, so a change that only alters letter case counts as a rename.
        if (string.Equals(task.Title, SelectedTaskTitle.Trim(), StringComparison.Ordinal))
        {
            ShowTaskHint("That is already the task name.");
            return;
        }

        // Cleared so that when the renamed task is next selected, OnSelectedTaskChanged sees a
        // different id and reloads the box with the new title.
        _renameBoxTaskId = null;
        await _coordinator.RenameTaskAsync(task.Id, SelectedTaskTitle.Trim());
    }

    /// <summary>
    /// The coordinator's last message is cleared first, so its next one shows even when it reads the same.
    /// </summary>
    private void ShowTaskHint(string text)
    {
        _coordinator.ClearTaskActionMessage();
        TaskActionMessage = text;
    }

    [RelayCommand]
    private async Task DeleteSelectedTaskAsync()
    {
        var task = SelectedTask;
        if (task is null)
        {
            return;
        }

        // Cleared before the delete so the following snapshot falls back to the coordinator's
        // selection.
        _userSelectedTaskId = null;
        await _coordinator.DeleteTaskAsync(task.Id);
    }

    [RelayCommand]
    private void OpenAddProjectPanel()
    {
        // Opening the panel clears any earlier coordinator message so an old result is not shown
        // next to the new form.
        _coordinator.ClearTaskActionMessage();
        IsAddingProject = true;
        AddPanelName = string.Empty;
        IsAddPanelOpen = true;
    }

    [RelayCommand]
    private void OpenAddTaskPanel()
    {
        _coordinator.ClearTaskActionMessage();
        // The task panel does not open without a project; the validation message is shown instead.
        if (SelectedProject is null)
        {
            TaskValidationMessage = "Select a project first.";
            return;
        }

        IsAddingProject = false;
        AddPanelName = string.Empty;
        IsAddPanelOpen = true;
    }

    [RelayCommand]
    private void SetAddTypeProject()
    {
        IsAddingProject = true;
    }

    [RelayCommand]
    private void SetAddTypeTask()
    {
        if (SelectedProject is null)
        {
            TaskValidationMessage = "Select a project first.";
            return;
        }

        IsAddingProject = false;
    }

    [RelayCommand]
    private void CancelAddPanel()
    {
        IsAddPanelOpen = false;
        AddPanelName = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmAddPanelAsync()
    {
        // AddPanelName is null-checked because a binding can set it to null; the trimmed value is
        // used from here on.
        var name = AddPanelName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowTaskHint(IsAddingProject ? "Enter a project name." : "Enter a task name.");
            return;
        }

        if (IsAddingProject)
        {
            // Uses the same pending-name path as AddProjectAsync so the new project is selected
            // when it appears.
            _pendingSelectProjectName = name;
            await _coordinator.AddProjectAsync(name);
        }
        else
        {
            // The project may have been deselected while the panel was open, so it is checked
            // again before the task is added.
            if (SelectedProject is null)
            {
                TaskValidationMessage = "Select a project first.";
                return;
            }

            _pendingSelectTaskTitle = name;
            await _coordinator.AddTaskAsync(name, SelectedProject.Id);
        }

        // Reached only when an add was attempted. Validation failures return early and keep the
        // panel open with its text.
        IsAddPanelOpen = false;
        AddPanelName = string.Empty;
    }

    [RelayCommand]
    private async Task MarkSelectedTaskDoneAsync()
    {
        var task = SelectedTask;
        if (task is null)
        {
            return;
        }

        await _coordinator.MarkTaskDoneAsync(task.Id);
    }

    [RelayCommand]
    private void SetDay()
    {
        // The local period is set first so the buttons react at once; the coordinator then
        // rebuilds the timeline for the same anchor date.
        SelectedTimelinePeriod = TimelinePeriod.Day;
        _coordinator.SetTimeline(TimelinePeriod.Day, TimelineAnchor);
    }

    [RelayCommand]
    private void SetWeek()
    {
        SelectedTimelinePeriod = TimelinePeriod.Week;
        _coordinator.SetTimeline(TimelinePeriod.Week, TimelineAnchor);
    }

    [RelayCommand]
    private void SetMonth()
    {
        SelectedTimelinePeriod = TimelinePeriod.Month;
        _coordinator.SetTimeline(TimelinePeriod.Month, TimelineAnchor);
    }

    [RelayCommand]
    private void PreviousPeriod()
    {
        // Steps back one period: Day by 1 day, Week by 7, Month by one calendar month. AddMonths
        // clamps the day, so stepping back a month from a 31st lands on the last day of the
        // shorter month. An unknown period keeps the anchor, but SetTimeline is still called.
        TimelineAnchor = SelectedTimelinePeriod switch
        {
            TimelinePeriod.Day => TimelineAnchor.AddDays(-1),
            TimelinePeriod.Week => TimelineAnchor.AddDays(-7),
            TimelinePeriod.Month => TimelineAnchor.AddMonths(-1),
            _ => TimelineAnchor
        };

        _coordinator.SetTimeline(SelectedTimelinePeriod, TimelineAnchor);
    }

    [RelayCommand]
    private void NextPeriod()
    {
        // Same stepping as PreviousPeriod, moving forward. CanNavigateNext is not consulted in
        // this method.
        TimelineAnchor = SelectedTimelinePeriod switch
        {
            TimelinePeriod.Day => TimelineAnchor.AddDays(1),
            TimelinePeriod.Week => TimelineAnchor.AddDays(7),
            TimelinePeriod.Month => TimelineAnchor.AddMonths(1),
            _ => TimelineAnchor
        };

        _coordinator.SetTimeline(SelectedTimelinePeriod, TimelineAnchor);
    }

    [RelayCommand]
    private void ToggleDiagnostics()
    {
        IsDiagnosticsExpanded = !IsDiagnosticsExpanded;
    }

    public async Task ApplySettingsAsync(AgentSettings settings)
    {
        // Settings may change the account, so account fields are read again after the coordinator
        // applies them.
        await _coordinator.ApplySettingsAsync(settings);
        RefreshAccountState();
    }

    public async Task SignOutAsync()
    {
        await _coordinator.SignOutAsync();
        RefreshAccountState();
    }

    public void RefreshAccountState()
    {
        IsSignedIn = _coordinator.IsSignedIn;
        SignedInEmail = _coordinator.SignedInEmail;
        // Signed in with a blank email shows "Account"; signed in with an email shows the email;
        // signed out shows "Sign in".
        AccountButtonText = IsSignedIn ? (string.IsNullOrWhiteSpace(SignedInEmail) ? "Account" : SignedInEmail) : "Sign in";
    }

    private void OnStateChanged(AgentSnapshot snapshot)
    {
        // StateChanged may be raised on any thread. On the UI thread the snapshot is applied at
        // once; on any other thread it is posted, because observable collections and bound
        // properties must change on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplySnapshot(snapshot);
            return;
        }

        Dispatcher.UIThread.Post(() => ApplySnapshot(snapshot));
    }

    private void ApplyTaskSelection(AgentSnapshot snapshot)
    {
        // Tasks are kept sorted by title. The equality check compares only id, project id, title
        // and status.
        Tasks.SyncIfChanged(snapshot.Tasks.OrderBy(x => x.Title).ToList(), (a, b) =>
            a.Id == b.Id &&
            a.ProjectId == b.ProjectId &&
            a.Title == b.Title &&
            a.Status == b.Status);

        // A pending title is matched against the synced list. If several tasks share the title,
        // the first in title order wins; without a match the title stays pending for a later
        // snapshot.
        if (_pendingSelectTaskTitle is not null)
        {
            var createdTask = Tasks.FirstOrDefault(t =>
                string.Equals(t.Title, _pendingSelectTaskTitle, StringComparison.Ordinal));
            if (createdTask is not null)
            {
                _userSelectedTaskId = createdTask.Id;
                _pendingSelectTaskTitle = null;
                // The new task's id becomes the user pick and is also sent to the coordinator.
                PostSelectionToCoordinator(null, createdTask.Id);
            }
        }

        // The user's pick wins over the snapshot's selection. If that pick is no longer in Tasks,
        // it is dropped and the snapshot's selection is used, which may also be missing and leave
        // SelectedTask null.
        var desiredTaskId = _userSelectedTaskId ?? snapshot.SelectedTaskId;
        SelectedTask = Tasks.FirstOrDefault(t => t.Id == desiredTaskId);
        if (SelectedTask is null && _userSelectedTaskId.HasValue)
        {
            _userSelectedTaskId = null;
            SelectedTask = Tasks.FirstOrDefault(t => t.Id == snapshot.SelectedTaskId);
        }
    }

    private void PostSelectionToCoordinator(Guid? projectId, Guid? taskId)
    {
        // Posted, so these calls run after the current work on the UI thread, such as a snapshot
        // being applied, has finished.
        Dispatcher.UIThread.Post(() =>
        {
            if (projectId.HasValue)
            {
                _coordinator.SelectProject(projectId.Value);
            }

            if (taskId.HasValue)
            {
                _coordinator.SelectTask(taskId.Value);
            }
        });
    }

    private void ApplySnapshot(AgentSnapshot snapshot)
    {
        // Captured here and used at the end, once TimelineGroups and MonthlyTimelineRows hold the
        // new snapshot's days.
        var previousTimelineSelection = _timelineSelectionMemory;
        ConnectionStatus = snapshot.ConnectionStatus;
        StatusText = snapshot.StatusText;
        ActivePercentText = $"Active: {snapshot.CurrentActivityPercent}%";
        CurrentSessionTimerText = snapshot.CurrentSessionDurationText;
        // The UTC time is shown in local time with a 12-hour clock.
        LastSyncText = snapshot.LastSyncUtc.HasValue ? $"Last sync: {snapshot.LastSyncUtc.Value.ToLocalTime():dd MMM yyyy, hh:mm:ss tt}" : "Last sync: --";
        LastSyncRelativeText = BuildLastSyncRelative(snapshot.LastSyncUtc);
        LastScreenshotText = BuildLastScreenshotText(snapshot.LastScreenshotUtc);
        PendingText = $"Pending sync: {snapshot.PendingCounts.LifecycleOperations} lifecycle ops, {snapshot.PendingCounts.Activities} activities, {snapshot.PendingCounts.ScreenshotBatches} screenshot batches, {snapshot.PendingCounts.AppUsageSessions} app sessions, {snapshot.PendingCounts.TimeInvalidations} time invalidations";
        PendingTotalText = $"Pending {snapshot.PendingCounts.Total}";
        HasPendingSync = snapshot.PendingCounts.Total > 0;
        PendingStatusText = snapshot.PendingStatusText;
        DiagnosticsCountsText = $"Queue: {snapshot.PendingCounts.Total} total ({snapshot.PendingCounts.LifecycleOperations} lifecycle, {snapshot.PendingCounts.Activities} activities, {snapshot.PendingCounts.ScreenshotBatches} screenshots, {snapshot.PendingCounts.AppUsageSessions} apps, {snapshot.PendingCounts.TimeInvalidations} invalidations)";
        ScreenshotsEnabled = snapshot.ScreenshotsEnabled;
        // Math.Max keeps a zero or negative interval from showing; it is displayed as 1 minute.
        IntervalText = snapshot.ScreenshotsEnabled
            ? $"Interval: 1 random screenshot per {Math.Max(1, snapshot.ScreenshotIntervalMinutes)} min window"
            : "Interval: Screenshots disabled by your organization";
        ScreenshotCadenceText = snapshot.ScreenshotsEnabled
            ? $"Screenshot every {Math.Max(1, snapshot.ScreenshotIntervalMinutes)} min"
            : "Screenshots disabled";
        IdleAlertText = snapshot.IdleAlertText ?? string.Empty;
        PolicyAlertText = snapshot.PolicyAlertText ?? string.Empty;
        IsRunning = snapshot.IsRunning;
        CanStop = snapshot.CanStop;
        IsOnBreak = snapshot.IsOnBreak;
        RunningTaskId = snapshot.RunningTaskId;
        // A break takes precedence over running when both flags are set.
        SessionStateText = snapshot.IsOnBreak ? "On break" : snapshot.IsRunning ? "Running" : "Not tracking";
        SessionStartedAtText = snapshot.CurrentSessionStartedAt.HasValue
            ? snapshot.CurrentSessionStartedAt.Value.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
            : "--";
        // StripPrefix turns "Last screenshot: 5 min ago" into "5 min ago" and "Last sync just now"
        // into "Just now"; a missing time becomes "--".
        LastScreenshotValue = StripPrefix(BuildLastScreenshotText(snapshot.LastScreenshotUtc), "Last screenshot:");
        LastSyncValue = StripPrefix(BuildLastSyncRelative(snapshot.LastSyncUtc), "Last sync");
        PendingUploadsValue = snapshot.PendingCounts.Total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ApplyRecentScreenshots(snapshot.RecentScreenshots);
        ApplyGreeting();
        SyncHeadlineText = snapshot.PendingCounts.Total > 0 ? "Sync pending" : "Server synced";
        // "--" only occurs when no sync time exists, and shows as "Not synced yet"; otherwise the
        // value is lower-cased, so "Just now" reads "just now".
        LastSyncSubtitleText = LastSyncValue == "--" ? "Not synced yet" : LastSyncValue.ToLowerInvariant();
        ScreenshotCadenceShortText = snapshot.ScreenshotsEnabled
            ? $"Every {Math.Max(1, snapshot.ScreenshotIntervalMinutes)} min"
            : "Off";

        // From here until the finally block, selection hooks treat SelectedProject and
        // SelectedTask changes as coming from the snapshot.
        _isApplyingSnapshot = true;
        try
        {
            // Projects are kept sorted by name, compared by id and name only. The selection hint
            // is raised here because it depends on Projects.Count.
            Projects.SyncIfChanged(snapshot.Projects.OrderBy(x => x.Name).ToList(), (a, b) => a.Id == b.Id && a.Name == b.Name);
            OnPropertyChanged(nameof(SelectionHintText));
            OnPropertyChanged(nameof(HasSelectionHint));

            if (_pendingSelectProjectName is not null)
            {
                var created = Projects.FirstOrDefault(p =>
                    string.Equals(p.Name, _pendingSelectProjectName, StringComparison.OrdinalIgnoreCase));
                if (created is not null)
                {
                    _userSelectedProjectId = created.Id;
                    _pendingSelectProjectName = null;
                    PostSelectionToCoordinator(created.Id, null);
                }
            }
            // Unlike tasks, the project fallback goes one step further to the first project, so a
            // project stays selected whenever the list has any.
            var desiredProjectId = _userSelectedProjectId ?? snapshot.SelectedProjectId;
            SelectedProject = Projects.FirstOrDefault(p => p.Id == desiredProjectId);
            if (SelectedProject is null)
            {
                _userSelectedProjectId = null;
                SelectedProject = Projects.FirstOrDefault(p => p.Id == snapshot.SelectedProjectId) ?? Projects.FirstOrDefault();
            }
            // When the shown project differs from the coordinator's, the choice is posted and task
            // selection is skipped for this snapshot. Tasks are then settled by a snapshot whose
            // SelectedProjectId matches.
            if (SelectedProject is not null && SelectedProject.Id != snapshot.SelectedProjectId)
            {
                PostSelectionToCoordinator(SelectedProject.Id, null);
            }
            else
            {
                ApplyTaskSelection(snapshot);
            }
        }
        finally
        {
            // Reset in finally so a failure during the sync cannot leave later user picks ignored.
            _isApplyingSnapshot = false;
        }

        // Sessions are shown newest first.
        Sessions.SyncFrom(snapshot.Sessions.OrderByDescending(x => x.StartTime));
        HoursTodayText = snapshot.DailySummary.TotalText;
        // The goal comes from settings, defaulting to 480 minutes, and is at least 1 so the
        // progress division below cannot divide by zero. For example, 450 minutes gives "7h 30m".
        var dayGoalMinutes = Math.Max(1, _coordinator.CurrentSettings?.StandardWorkdayMinutes ?? 480);
        WorkdayPercentText = $"{snapshot.DailySummary.WorkdayPercent}% of {dayGoalMinutes / 60}h {dayGoalMinutes % 60}m";
        DailySummarySubtitle = snapshot.DailySummary.Subtitle ?? string.Empty;
        DailyNarrative = snapshot.DailySummary.Narrative;

        // Negative totals count as zero. With a 480-minute goal, 300 worked gives 180 remaining
        // and progress 0.625; 600 worked gives 0 remaining and progress clamped to 1.
        var worked = Math.Max(0, snapshot.DailySummary.TotalMinutes);
        WorkedTodayText = DashboardDisplayText.FormatDuration(worked);
        RemainingTodayText = DashboardDisplayText.FormatDuration(Math.Max(0, dayGoalMinutes - worked));
        WorkdayProgress = Math.Clamp((double)worked / dayGoalMinutes, 0d, 1d);
        // Whole hours drop the minutes: 480 gives "8h goal", 450 gives "7h 30m goal".
        WorkdayGoalText = dayGoalMinutes % 60 == 0 ? $"{dayGoalMinutes / 60}h goal" : $"{dayGoalMinutes / 60}h {dayGoalMinutes % 60}m goal";

        ActivePercent = snapshot.DailySummary.ActivePercent;
        InactivePercent = snapshot.DailySummary.InactivePercent;
        SelectedTimelinePeriod = snapshot.Timeline.Period;
        TimelineAnchor = snapshot.Timeline.AnchorDate;
        TimelineSectionTitle = snapshot.Timeline.TitleText;
        TimelinePeriodLabel = snapshot.Timeline.PeriodLabelText;
        SelectedPeriodTotalText = snapshot.Timeline.SelectedPeriodTotalText;
        CanNavigateNext = snapshot.Timeline.CanNavigateNext;
        TimelineEmptyText = snapshot.Timeline.EmptyStateText;
        TimelineGroups.SyncFrom(snapshot.Timeline.Days);
        MonthlyTimelineRows.SyncFrom(snapshot.Timeline.MonthDays);
        // The two display modes exclude each other. If neither matches, both flags are false and
        // HasTimelineGroups counts MonthlyTimelineRows.
        IsDetailedTimelineVisible = snapshot.Timeline.DisplayMode == TimelineDisplayMode.BucketGroups;
        IsMonthlyTimelineVisible = snapshot.Timeline.DisplayMode == TimelineDisplayMode.DailySummary;
        HasTimelineGroups = IsDetailedTimelineVisible
            ? TimelineGroups.Count > 0
            : MonthlyTimelineRows.Count > 0;
        HasNoTimelineGroups = !HasTimelineGroups;
        // These computed properties read TimelineGroups as well as the period, so they are raised
        // after every sync, not only on period changes.
        OnPropertyChanged(nameof(IsDayTimelineStripVisible));
        OnPropertyChanged(nameof(IsWeekTimelineGroupsVisible));
        OnPropertyChanged(nameof(CurrentDayTimelineGroup));
        OnPropertyChanged(nameof(HasCurrentDayTimelineGroup));
        // Runs after the timeline collections are replaced so the drawer can find the remembered
        // day and bucket in the new rows.
        RestoreOrResetSelectedTimelineDrawer(previousTimelineSelection);

        ScreenshotCapabilityText = snapshot.Capabilities.SupportsScreenshots ? "Screenshots: Enabled" : "Screenshots: Disabled (OS provider missing)";
        IdleCapabilityText = snapshot.Capabilities.SupportsIdleTracking ? "Idle: Enabled" : "Idle: Limited";
        ForegroundCapabilityText = snapshot.Capabilities.SupportsForegroundTracking ? "Foreground: Enabled" : "Foreground: Disabled";
        DiagnosticsCapabilitiesText = $"{ScreenshotCapabilityText} | {IdleCapabilityText} | {ForegroundCapabilityText}";

        // The snapshot's theme is normalized and assigned with suppression, so the change is not
        // sent back to the coordinator. It is then applied to the application either way.
        var normalizedTheme = AgentSettings.NormalizeThemePreference(snapshot.ThemePreference);
        if (!string.Equals(normalizedTheme, SelectedThemePreference, StringComparison.Ordinal))
        {
            _suppressThemePreferenceChange = true;
            try
            {
                SelectedThemePreference = normalizedTheme;
            }
            finally
            {
                _suppressThemePreferenceChange = false;
            }
        }
        ApplyThemePreference(normalizedTheme);

        UpdateDownloadUrl = snapshot.UpdateDownloadUrl;
        LatestVersion = snapshot.LatestVersion;
        UpdateAvailableText = snapshot.IsUpdateAvailable ? BuildUpdateAvailableText(snapshot) : string.Empty;
        UpdateBannerText = snapshot.IsUpdateBlocked ? BuildUpdateBlockedText(snapshot) : string.Empty;
        // The flags go last: their change opens the update prompts, which read the values above.
        IsUpdateBlocked = snapshot.IsUpdateBlocked;
        IsUpdateAvailable = snapshot.IsUpdateAvailable;
        // Missing banner texts become empty strings, which the Has... properties read as hidden.
        RecoveryBannerText = snapshot.RecoveryBannerText ?? string.Empty;
        SyncBannerText = snapshot.SyncBannerText ?? string.Empty;
        // A hint the view model set itself stays until the coordinator's message changes.
        if (!string.Equals(snapshot.TaskActionMessage, _lastCoordinatorTaskActionMessage, StringComparison.Ordinal))
        {
            // The raw value, including null, is stored so a later null compares equal and does not
            // clear a local hint.
            _lastCoordinatorTaskActionMessage = snapshot.TaskActionMessage;
            TaskActionMessage = snapshot.TaskActionMessage ?? string.Empty;
        }
        // Raised on every snapshot, not only when SelectedTask changes, because these read the
        // selected task's Status.
        OnPropertyChanged(nameof(HasCurrentTaskInProgress));
        OnPropertyChanged(nameof(CurrentTaskHeading));
        OnPropertyChanged(nameof(SelectedTaskStatusText));
        OnPropertyChanged(nameof(CanStartSelectedTask));
        OnPropertyChanged(nameof(CanDeleteSelectedTask));
        OnPropertyChanged(nameof(DeleteTaskTooltip));
    }

    /// <summary>
    /// Every property derived from IsRunning, IsOnBreak or IsUpdateBlocked, raised together by
    /// their change hooks.
    /// </summary>
    private void RaiseTrackingButtonsChanged()
    {
        OnPropertyChanged(nameof(IsStartEnabled));
        OnPropertyChanged(nameof(IsTrackingActive));
        OnPropertyChanged(nameof(CanToggleBreak));
        OnPropertyChanged(nameof(CanToggleTracking));
        OnPropertyChanged(nameof(BreakButtonText));
        OnPropertyChanged(nameof(TrackingButtonText));
        OnPropertyChanged(nameof(LiveSessionStatusText));
    }

    private void ApplyGreeting()
    {
        var now = DateTime.Now;
        // Hours 0 to 11 give morning, 12 to 16 afternoon, and 17 onward evening; 16:59 is still
        // afternoon.
        var salutation = now.Hour < 12 ? "Good morning" : now.Hour < 17 ? "Good afternoon" : "Good evening";
        // Greeting and account name use the first word of the employee name from the current
        // settings.
        var first = FirstNameOf(_coordinator.CurrentSettings?.EmployeeName);
        GreetingText = first is null ? salutation : salutation + ", " + first;
        OnPropertyChanged(nameof(AccountFirstName));
        OnPropertyChanged(nameof(HasAccountFirstName));
        TodayDateText = now.ToString("dddd, MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void ApplyRecentScreenshots(IReadOnlyList<RecentScreenshot>? screenshots)
    {
        var source = screenshots ?? Array.Empty<RecentScreenshot>();
        // When the id sequences are equal, only the relative time texts are refreshed. TryCreate
        // can drop items; if it does, the lists no longer match and the collection is rebuilt on
        // each later snapshot.
        var sameOrder = source.Select(x => x.Id).SequenceEqual(RecentScreenshots.Select(x => x.Id));
        if (sameOrder)
        {
            foreach (var existing in RecentScreenshots)
            {
                existing.RefreshTimeText();
            }
            return;
        }

        RecentScreenshots.Clear();
        foreach (var item in source)
        {
            var created = RecentScreenshotItem.TryCreate(item);
            if (created is not null)
            {
                RecentScreenshots.Add(created);
            }
        }
        // Rebuilding is the only path that changes the item count, so the visibility flag is
        // raised only here.
        OnPropertyChanged(nameof(HasRecentScreenshots));
    }

    private static string? FirstNameOf(string? name)
    {
        // Returns the first space-separated word after trimming, so "  first last " gives "first";
        // a blank or null name gives null.
        return string.IsNullOrWhiteSpace(name)
            ? null
            : name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
    }

    private static string StripPrefix(string text, string prefix)
    {
        // The prefix is removed case-insensitively, then the first character is upper-cased. Text
        // that reduces to nothing becomes "--"; "Last sync --" also ends as "--".
        var stripped = text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? text[prefix.Length..].Trim()
            : text.Trim();
        return stripped.Length == 0 ? "--" : char.ToUpperInvariant(stripped[0]) + stripped[1..];
    }

    /// <summary>
    /// Maps 0 to 100 percent onto 0 to 360 degrees, so 25 gives 90; values outside that range are
    /// clamped first.
    /// </summary>
    public double ActivitySweepAngle => Math.Clamp(ActivePercent, 0, 100) * 3.6;

    public string InactiveCaptionText => InactivePercent == 0 ? "No idle time" : "Idle time";

    public bool HasRecentScreenshots => RecentScreenshots.Count > 0;

    public AgentSettings? CurrentSettings => _coordinator.CurrentSettings;

    public string AccountFirstName => FirstNameOf(_coordinator.CurrentSettings?.EmployeeName) ?? string.Empty;

    public bool HasAccountFirstName => AccountFirstName.Length > 0;

    public bool IsStartEnabled => !IsRunning && !IsUpdateBlocked;

    public bool IsTrackingActive => IsRunning || IsOnBreak;

    public bool CanToggleBreak => IsRunning || IsOnBreak;

    /// <summary>
    /// Stopping remains possible during an update block, because an active session keeps this true
    /// even when IsStartEnabled is false.
    /// </summary>
    public bool CanToggleTracking => IsTrackingActive || IsStartEnabled;

    public string BreakButtonText => IsOnBreak ? "Resume" : "Break";

    public string TrackingButtonText => IsTrackingActive ? "Stop tracking" : "Start tracking";

    public string LiveSessionStatusText =>
        IsOnBreak ? "On break" : (IsRunning ? "Tracking now" : "Not tracking");

    /// <summary>
    /// Status is compared case-insensitively with "InProgress".
    /// </summary>
    public bool HasCurrentTaskInProgress =>
        SelectedTask is not null && string.Equals(SelectedTask.Status, "InProgress", StringComparison.OrdinalIgnoreCase);

    public string CurrentTaskHeading => HasCurrentTaskInProgress ? "Currently working on" : "Selected task";

    public string SelectedTaskStatusText => HasCurrentTaskInProgress ? "In progress" : "To do";

    public bool HasIdleAlert => !string.IsNullOrWhiteSpace(IdleAlertText);

    public bool HasPolicyAlert => !string.IsNullOrWhiteSpace(PolicyAlertText);

    public bool HasRecoveryBanner => !string.IsNullOrWhiteSpace(RecoveryBannerText);

    public string RecoveryChipText => "Session recovered";

    public bool HasSyncBanner => !string.IsNullOrWhiteSpace(SyncBannerText);

    public bool HasTaskActionMessage => !string.IsNullOrWhiteSpace(TaskActionMessage);

    public bool HasSelectedTask => SelectedTask is not null;

    public bool ShowTaskActionMessageWithoutSelection => HasTaskActionMessage && !HasSelectedTask;

    public bool CanSelectTask => SelectedProject is not null;

    /// <summary>
    /// The hints are checked in order: no projects, then no project selected, then no task
    /// selected. Each later hint appears only once the earlier step is done.
    /// </summary>
    public string SelectionHintText
    {
        get
        {
            if (Projects.Count == 0)
            {
                return "Add your first project with the Add button next to Project, then add a task.";
            }

            if (SelectedProject is null)
            {
                return "Choose a project first, then a task, then press Start tracking.";
            }

            if (SelectedTask is null)
            {
                return "Now choose a task, or add one with Add. Then press Start tracking.";
            }

            return string.Empty;
        }
    }

    public bool HasSelectionHint => !string.IsNullOrEmpty(SelectionHintText);

    public string TaskPlaceholderText => SelectedProject is null ? "Choose a project first" : "Select your task";

    public bool HasTaskValidationMessage => !string.IsNullOrWhiteSpace(TaskValidationMessage);

    public bool IsAddingTask => !IsAddingProject;

    public string AddPanelNameWatermark => IsAddingProject ? "Enter project name" : "Enter task name";

    public bool CanStartSelectedTask =>
        SelectedTask is not null &&
        !string.Equals(SelectedTask.Status, "InProgress", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deleting follows the same rule as starting: any selected task that is not in progress.
    /// </summary>
    public bool CanDeleteSelectedTask => CanStartSelectedTask;

    public string DeleteTaskTooltip => CanDeleteSelectedTask
        ? "Delete"
        : "This task is in progress, so it can't be deleted. Mark it done instead.";

    public bool HasUpdateAvailableText => !string.IsNullOrWhiteSpace(UpdateAvailableText);

    public bool HasUpdateNotice => IsUpdateAvailable || IsUpdateBlocked;

    public bool HasDailySummarySubtitle => !string.IsNullOrWhiteSpace(DailySummarySubtitle);

    public string DiagnosticsToggleText => IsDiagnosticsExpanded ? "Hide details" : "Show details";

    public string ConnectionSummaryText
    {
        get
        {
            // "Disconnected" is checked first because it also contains "connected". Any status
            // containing "syncing" gives "Syncing"; any other status, including empty, gives
            // "Connected".
            if (IsDisconnectedConnectionStatus)
            {
                return "Disconnected";
            }

            return ConnectionStatus.Contains("syncing", StringComparison.OrdinalIgnoreCase)
                ? "Syncing"
                : "Connected";
        }
    }

    public bool IsDisconnectedConnectionStatus => ConnectionStatus.Contains("disconnected", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower-case values that ApplyThemePreference maps; anything other than light or dark becomes
    /// the default variant.
    /// </summary>
    public IReadOnlyList<string> ThemeOptions { get; } = ["system", "light", "dark"];

    public bool IsDayPeriodSelected => SelectedTimelinePeriod == TimelinePeriod.Day;

    public bool IsWeekPeriodSelected => SelectedTimelinePeriod == TimelinePeriod.Week;

    public bool IsMonthPeriodSelected => SelectedTimelinePeriod == TimelinePeriod.Month;

    /// <summary>
    /// The day strip needs bucket mode, the Day period and at least one group.
    /// </summary>
    public bool IsDayTimelineStripVisible => IsDetailedTimelineVisible && IsDayPeriodSelected && HasCurrentDayTimelineGroup;

    public bool IsWeekTimelineGroupsVisible => IsDetailedTimelineVisible && IsWeekPeriodSelected;

    public bool HasSelectedTimelineDrawer => IsTimelineDrawerOpen && SelectedTimelineDayBuckets.Count > 0;

    /// <summary>
    /// The timeline content spans both grid columns unless the drawer takes the second one.
    /// </summary>
    public int TimelineContentColumnSpan => HasSelectedTimelineDrawer ? 1 : 2;

    /// <summary>
    /// In the Day period the first group is treated as the current day; other periods have none.
    /// </summary>
    public TimelineDayGroup? CurrentDayTimelineGroup =>
        IsDayPeriodSelected ? TimelineGroups.FirstOrDefault() : null;

    public bool HasCurrentDayTimelineGroup => CurrentDayTimelineGroup is not null;

    public void SelectTimelineBucket(TimelineBucketRow? bucket)
    {
        if (bucket is null)
        {
            return;
        }

        // Detailed groups are searched before month rows. A bucket found in neither leaves the
        // drawer and the memory unchanged.
        var detailedGroup = TimelineGroups.FirstOrDefault(group => group.Buckets.Contains(bucket));
        if (detailedGroup is not null)
        {
            ApplySelectedTimelineDay(detailedGroup.HeadingText, detailedGroup.SummaryText, detailedGroup.Buckets, bucket);
            RememberTimelineSelection(SelectedTimelinePeriod, detailedGroup.Date, bucket);
            return;
        }

        var monthDay = MonthlyTimelineRows.FirstOrDefault(row => row.Buckets.Contains(bucket));
        if (monthDay is not null)
        {
            ApplySelectedTimelineDay(monthDay.HeadingText, monthDay.SummaryText, monthDay.Buckets, bucket);
            RememberTimelineSelection(SelectedTimelinePeriod, monthDay.Date, bucket);
        }
    }

    public void SelectMonthDay(MonthlyTimelineDayRow? day)
    {
        if (day is null)
        {
            return;
        }

        // Opens a month day with no bucket chosen, so the drawer shows the day-level guidance
        // texts.
        ApplySelectedTimelineDay(day.HeadingText, day.SummaryText, day.Buckets, null);
        RememberTimelineSelection(SelectedTimelinePeriod, day.Date, null);
    }

    public void CloseTimelineDrawer()
    {
        // The memory is cleared before the reset so the next snapshot does not reopen the drawer.
        _timelineSelectionMemory = null;
        ResetSelectedTimelineDrawer();
    }

    public void ResetSelectedTaskTitle()
    {
        // Discards any edit in the rename box and shows the selected task's stored title again.
        SelectedTaskTitle = SelectedTask?.Title ?? string.Empty;
    }

    private void ResetSelectedTimelineDrawer()
    {
        IsTimelineDrawerOpen = false;
        SelectedTimelineDayBuckets.Clear();
        SelectedTimelineDayHeading = "Select a bucket";
        SelectedTimelineDaySummary = "Choose a bucket to inspect the tracked time and activity behind it.";
        SelectedTimelineDrawerEyebrow = "Selected evidence";
        SelectedTimelineDrawerTitle = "Bucket details";
        SelectedTimelineBucketListHeading = "Buckets in this day";
        SelectedTimelineBucketRangeText = "--";
        SelectedTimelineBucketStatusText = "No bucket selected";
        SelectedTimelineBucketTrackedText = string.Empty;
        SelectedTimelineBucketEvidenceText = string.Empty;
        SelectedTimelineBucketIsCurrent = false;
    }

    private void RestoreOrResetSelectedTimelineDrawer(TimelineSelectionMemory? previousSelection)
    {
        // No earlier selection means the drawer is reset; a selection that cannot be found in the
        // new rows is forgotten and the drawer is reset too.
        if (previousSelection is null)
        {
            ResetSelectedTimelineDrawer();
            return;
        }

        if (TryRestoreTimelineSelection(previousSelection))
        {
            return;
        }

        _timelineSelectionMemory = null;
        ResetSelectedTimelineDrawer();
    }

    private bool TryRestoreTimelineSelection(TimelineSelectionMemory selection)
    {
        // Lookup follows the remembered period, not the current one. A month selection kept after
        // switching to another period searches MonthlyTimelineRows, and if no row matches the
        // restore fails.
        if (selection.Period == TimelinePeriod.Month)
        {
            var monthDay = MonthlyTimelineRows.FirstOrDefault(row => row.Date.Date == selection.DayDate.Date);
            if (monthDay is null)
            {
                return false;
            }

            // Buckets are matched by start and end time, since each snapshot brings new row
            // objects. If no bucket matches, the day still opens with no bucket selected.
            var bucket = selection.BucketKey is null
                ? null
                : monthDay.Buckets.FirstOrDefault(selection.BucketKey.Matches);
            ApplySelectedTimelineDay(monthDay.HeadingText, monthDay.SummaryText, monthDay.Buckets, bucket);
            // The selection is remembered again with the bucket actually found, so a bucket that
            // has disappeared becomes a day-only selection.
            RememberTimelineSelection(selection.Period, monthDay.Date, bucket);
            return true;
        }

        var detailedGroup = TimelineGroups.FirstOrDefault(group => group.Date.Date == selection.DayDate.Date);
        if (detailedGroup is null)
        {
            return false;
        }

        if (selection.BucketKey is null)
        {
            ApplySelectedTimelineDay(detailedGroup.HeadingText, detailedGroup.SummaryText, detailedGroup.Buckets, null);
            RememberTimelineSelection(selection.Period, detailedGroup.Date, null);
            return true;
        }

        var selectedBucket = detailedGroup.Buckets.FirstOrDefault(selection.BucketKey.Matches);
        ApplySelectedTimelineDay(detailedGroup.HeadingText, detailedGroup.SummaryText, detailedGroup.Buckets, selectedBucket);
        RememberTimelineSelection(selection.Period, detailedGroup.Date, selectedBucket);
        return true;
    }

    /// <summary>
    /// Only the date part of the day is kept, and only the start and end times of the bucket.
    /// </summary>
    private void RememberTimelineSelection(TimelinePeriod period, DateTime dayDate, TimelineBucketRow? bucket)
    {
        _timelineSelectionMemory = new TimelineSelectionMemory(
            period,
            dayDate.Date,
            bucket is null ? null : TimelineBucketKey.From(bucket));
    }

    private void ApplySelectedTimelineDay(
        string dayHeading,
        string daySummary,
        IReadOnlyList<TimelineBucketRow> buckets,
        TimelineBucketRow? selectedBucket)
    {
        SelectedTimelineDayHeading = dayHeading;
        SelectedTimelineDaySummary = daySummary;
        // The drawer opens only when the day has at least one bucket; an empty day keeps it closed
        // even though the heading is updated.
        SelectedTimelineDayBuckets.SyncFrom(buckets.OrderBy(x => x.StartTime));
        IsTimelineDrawerOpen = SelectedTimelineDayBuckets.Count > 0;
        // Labels follow the current period, so only the Month period uses day-oriented wording.
        var isMonthly = SelectedTimelinePeriod == TimelinePeriod.Month;
        SelectedTimelineDrawerEyebrow = isMonthly ? "Selected day" : "Selected evidence";
        SelectedTimelineDrawerTitle = isMonthly ? "Day details" : "Bucket details";
        SelectedTimelineBucketListHeading = isMonthly ? "10-minute buckets for this day" : "Buckets in this day";

        // Without a bucket, the Month period shows guidance text while other periods leave the
        // fields blank.
        if (selectedBucket is null)
        {
            SelectedTimelineBucketRangeText = "--";
            SelectedTimelineBucketStatusText = isMonthly ? "Choose a bucket below to inspect its details." : "No bucket selected";
            SelectedTimelineBucketTrackedText = isMonthly ? "This panel is summarizing the selected day first." : string.Empty;
            SelectedTimelineBucketEvidenceText = isMonthly
                ? "Use the bucket list below when you want to inspect a specific 10-minute interval."
                : string.Empty;
            SelectedTimelineBucketIsCurrent = false;
            return;
        }

        SelectedTimelineBucketRangeText = selectedBucket.DisplayTimeRange;
        SelectedTimelineBucketStatusText = selectedBucket.StatusText;
        SelectedTimelineBucketTrackedText = selectedBucket.DrawerTrackedText;
        SelectedTimelineBucketEvidenceText = selectedBucket.DrawerEvidenceText;
        SelectedTimelineBucketIsCurrent = selectedBucket.IsRunning;
    }

    private static string BuildLastSyncRelative(DateTime? value)
    {
        if (!value.HasValue)
        {
            return "Last sync --";
        }

        // The value is treated as UTC because it is subtracted from UtcNow. Future times are
        // clamped to zero and read "just now".
        var age = DateTime.UtcNow - value.Value;
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        // Thresholds round down: 30 seconds reads just now, 59 min 59 s reads "59m ago", 125
        // minutes "2h ago", 26 hours "1d ago".
        if (age < TimeSpan.FromSeconds(45))
        {
            return "Last sync just now";
        }

        if (age < TimeSpan.FromMinutes(60))
        {
            return $"Last sync {(int)Math.Floor(age.TotalMinutes)}m ago";
        }

        if (age < TimeSpan.FromHours(24))
        {
            return $"Last sync {(int)Math.Floor(age.TotalHours)}h ago";
        }

        return $"Last sync {(int)Math.Floor(age.TotalDays)}d ago";
    }

    private static string BuildLastScreenshotText(DateTime? value)
    {
        if (!value.HasValue)
        {
            return "Last screenshot: --";
        }

        // Same UTC rule and future clamp as BuildLastSyncRelative.
        var age = DateTime.UtcNow - value.Value;
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        // Under 10 s reads just now, 35 s "35s ago", 90 s "1 min ago", 3 h 20 min "3h ago"; from
        // one day on, the local date and time are shown.
        if (age < TimeSpan.FromSeconds(10))
        {
            return "Last screenshot: just now";
        }

        if (age < TimeSpan.FromMinutes(1))
        {
            return $"Last screenshot: {(int)Math.Floor(age.TotalSeconds)}s ago";
        }

        if (age < TimeSpan.FromHours(1))
        {
            return $"Last screenshot: {(int)Math.Floor(age.TotalMinutes)} min ago";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return $"Last screenshot: {(int)Math.Floor(age.TotalHours)}h ago";
        }

        return $"Last screenshot: {value.Value.ToLocalTime():dd MMM, hh:mm tt}";
    }

    private static void ApplyThemePreference(string preference)
    {
        // Without a running Application, as in tests or the designer, nothing is changed.
        if (Avalonia.Application.Current is not { } application)
        {
            return;
        }

        // Default is Avalonia's variant that follows the operating system's theme.
        application.RequestedThemeVariant = AgentSettings.NormalizeThemePreference(preference) switch
        {
            "light" => Avalonia.Styling.ThemeVariant.Light,
            "dark" => Avalonia.Styling.ThemeVariant.Dark,
            _ => Avalonia.Styling.ThemeVariant.Default
        };
    }

    private void RevertThemePreferenceToSystem()
    {
        // Suppressed so the assignment does not enter the apply-and-persist path of
        // OnSelectedThemePreferenceChanged, which has just failed.
        _suppressThemePreferenceChange = true;
        try
        {
            SelectedThemePreference = "system";
        }
        finally
        {
            _suppressThemePreferenceChange = false;
        }

        // Applied and persisted directly; a failure here is only logged, with no further fallback.
        try
        {
            ApplyThemePreference("system");
            _coordinator.UpdateThemePreference("system");
        }
        catch (Exception ex)
        {
            AgentLog.Error("System theme fallback failed after theme preference error.", ex);
        }
    }

    partial void OnConnectionStatusChanged(string value)
    {
        OnPropertyChanged(nameof(ConnectionSummaryText));
        OnPropertyChanged(nameof(IsDisconnectedConnectionStatus));
    }

    partial void OnIdleAlertTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasIdleAlert));
    }

    partial void OnPolicyAlertTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasPolicyAlert));
    }

    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsStartEnabled));
        RaiseTrackingButtonsChanged();
    }

    partial void OnCanStopChanged(bool value)
    {
        OnPropertyChanged(nameof(IsStartEnabled));
    }

    partial void OnSelectedProjectChanged(ProjectInfo? value)
    {
        // Only a user pick outside ApplySnapshot is recorded and sent to the coordinator; clearing
        // the selection records nothing.
        if (!_isApplyingSnapshot && value is not null)
        {
            _userSelectedProjectId = value.Id;
            PostSelectionToCoordinator(value.Id, null);
        }

        OnPropertyChanged(nameof(CanSelectTask));
        OnPropertyChanged(nameof(TaskPlaceholderText));
        OnPropertyChanged(nameof(SelectionHintText));
        OnPropertyChanged(nameof(HasSelectionHint));
        if (value is not null)
        {
            // Once any project is selected, a "Select a project first." message no longer applies
            // and is cleared.
            TaskValidationMessage = string.Empty;
        }
    }

    partial void OnSelectedTaskChanged(TaskInfo? value)
    {
        OnPropertyChanged(nameof(SelectionHintText));
        OnPropertyChanged(nameof(HasSelectionHint));
        OnPropertyChanged(nameof(HasCurrentTaskInProgress));
        OnPropertyChanged(nameof(CurrentTaskHeading));
        OnPropertyChanged(nameof(SelectedTaskStatusText));

        // Same rule as for projects: only picks outside ApplySnapshot become the user's task
        // choice.
        if (!_isApplyingSnapshot && value is not null)
        {
            _userSelectedTaskId = value.Id;
            PostSelectionToCoordinator(null, value.Id);
        }

        // The rename box is reloaded only when a different task, or none, becomes selected, so
        // edits survive reselection of the same task.
        if (value?.Id != _renameBoxTaskId)
        {
            _renameBoxTaskId = value?.Id;
            SelectedTaskTitle = value?.Title ?? string.Empty;
        }
        OnPropertyChanged(nameof(HasSelectedTask));
        OnPropertyChanged(nameof(ShowTaskActionMessageWithoutSelection));
        OnPropertyChanged(nameof(CanStartSelectedTask));
        OnPropertyChanged(nameof(CanDeleteSelectedTask));
        OnPropertyChanged(nameof(DeleteTaskTooltip));
    }

    partial void OnIsAddingProjectChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAddingTask));
        OnPropertyChanged(nameof(AddPanelNameWatermark));
    }

    partial void OnTaskValidationMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasTaskValidationMessage));
    }

    partial void OnTaskActionMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasTaskActionMessage));
        OnPropertyChanged(nameof(ShowTaskActionMessageWithoutSelection));
    }

    partial void OnDailySummarySubtitleChanged(string value)
    {
        OnPropertyChanged(nameof(HasDailySummarySubtitle));
    }

    partial void OnRecoveryBannerTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasRecoveryBanner));
    }

    partial void OnSyncBannerTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasSyncBanner));
    }

    partial void OnActivePercentChanged(int value)
    {
        OnPropertyChanged(nameof(ActivitySweepAngle));
    }

    partial void OnInactivePercentChanged(int value)
    {
        OnPropertyChanged(nameof(InactiveCaptionText));
    }

    partial void OnSelectedTimelinePeriodChanged(TimelinePeriod value)
    {
        OnPropertyChanged(nameof(IsDayPeriodSelected));
        OnPropertyChanged(nameof(IsWeekPeriodSelected));
        OnPropertyChanged(nameof(IsMonthPeriodSelected));
        OnPropertyChanged(nameof(IsDayTimelineStripVisible));
        OnPropertyChanged(nameof(IsWeekTimelineGroupsVisible));
        OnPropertyChanged(nameof(CurrentDayTimelineGroup));
        OnPropertyChanged(nameof(HasCurrentDayTimelineGroup));
    }

    partial void OnIsTimelineDrawerOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(HasSelectedTimelineDrawer));
        OnPropertyChanged(nameof(TimelineContentColumnSpan));
    }

    partial void OnIsDiagnosticsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(DiagnosticsToggleText));
    }

    partial void OnSelectedThemePreferenceChanged(string value)
    {
        // A value the normalizer changes is written back with suppression. That nested change
        // returns early, and this call continues with the normalized value once the flag is reset.
        var normalized = AgentSettings.NormalizeThemePreference(value);
        if (!string.Equals(normalized, value, StringComparison.Ordinal))
        {
            _suppressThemePreferenceChange = true;
            try
            {
                SelectedThemePreference = normalized;
            }
            finally
            {
                _suppressThemePreferenceChange = false;
            }
        }

        // When the assignment came from code that set the suppression flag, the value is neither
        // applied nor persisted.
        if (_suppressThemePreferenceChange)
        {
            return;
        }

        // If applying or persisting fails, the error is logged and the preference falls back to
        // system.
        try
        {
            ApplyThemePreference(normalized);
            _coordinator.UpdateThemePreference(normalized);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Theme preference update failed. Reverting to system theme to keep the app running.", ex);
            RevertThemePreferenceToSystem();
        }
    }

    partial void OnIsUpdateBlockedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsStartEnabled));
        OnPropertyChanged(nameof(HasUpdateNotice));
        RaiseTrackingButtonsChanged();
    }

    partial void OnIsUpdateAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(HasUpdateNotice));
    }

    partial void OnUpdateAvailableTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasUpdateAvailableText));
    }

    private static string BuildUpdateAvailableText(AgentSnapshot snapshot)
    {
        return string.IsNullOrWhiteSpace(snapshot.LatestVersion)
            ? "A newer agent version is available."
            : $"A newer agent version is available: v{snapshot.LatestVersion}.";
    }

    private static string BuildUpdateBlockedText(AgentSnapshot snapshot)
    {
        // With no minimum, latest or message the text reads "This version is no longer supported.
        // Required: newer version." A latest version adds " Latest: v..." at the end.
        var requiredText = string.IsNullOrWhiteSpace(snapshot.MinSupportedVersion)
            ? "newer version"
            : $"v{snapshot.MinSupportedVersion}+";
        var latestText = string.IsNullOrWhiteSpace(snapshot.LatestVersion)
            ? string.Empty
            : $" Latest: v{snapshot.LatestVersion}.";
        var message = string.IsNullOrWhiteSpace(snapshot.UpdateMessage)
            ? "This version is no longer supported."
            : snapshot.UpdateMessage.Trim();

        return $"{message} Required: {requiredText}.{latestText}".Trim();
    }

    partial void OnIsOnBreakChanged(bool value)
    {
        RaiseTrackingButtonsChanged();
    }

    /// <summary>
    /// What the drawer shows: the period it was opened in, the day, and the bucket, if any.
    /// </summary>
    private sealed record TimelineSelectionMemory(
        TimelinePeriod Period,
        DateTime DayDate,
        TimelineBucketKey? BucketKey);

    /// <summary>
    /// Identifies a bucket across snapshots by its start and end times, since row objects are
    /// replaced on each refresh.
    /// </summary>
    private sealed record TimelineBucketKey(DateTime StartTime, DateTime EndTime)
    {
        public static TimelineBucketKey From(TimelineBucketRow bucket)
        {
            return new TimelineBucketKey(bucket.StartTime, bucket.EndTime);
        }

        public bool Matches(TimelineBucketRow bucket)
        {
            return bucket.StartTime == StartTime && bucket.EndTime == EndTime;
        }
    }
}
